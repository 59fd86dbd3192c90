/*
 * Lets one traversal frame at a time take over the local player's controls and tilt the player's
 * visual model, and shares that tilt through the player's networked data. Open builds the frame
 * for a lease on the local player and stores it in a static slot; the game hooks installed by
 * InstallInput and InstallVisual read that slot to decide whether to filter actions or orient the
 * rig. Place writes the pose to the player's ZDO and applies it locally, while the tilt hook on
 * other clients reads that ZDO and eases the rig toward it until the stored end time passes.
 * Ending the frame empties the slot, releases the crouch claim and restores the rig from its
 * recorded pose. A frame ends through Dispose, Cancel, the end of its lease, the player's
 * destruction, shutdown or a fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Volund.Checking;
using Volund.Contracts;
using Volund.Game;
using static Volund.Control.Callbacks;
using Volund.Registry;
using Traversal = Volund.Control.TraversalButtons;
using Volund.Registry.Dependencies;

namespace Volund.Game;

public sealed class TraversalFrame : IDisposable, ITraversalInput, IOrientedPresentation
{
    /// <summary>
    /// The single open frame. Open refuses while it is set, and End clears it before releasing
    /// anything, so the hooks stop applying at once.
    /// </summary>
    static TraversalFrame current;
    internal static readonly GameStaticField<Player> Local=Bind.StaticField<Player>(MotionDependencies.LocalPlayer);
    static readonly GameField<Character,Vector3> PushSpeed=Bind.Field<Character,Vector3>(TraversalDependencies.PushVelocity);
    static readonly GameMethod<Func<Player,GameObject>> Hover=Bind.Method<Func<Player,GameObject>>(TraversalDependencies.Hover);
    static readonly Source CrouchSource=new Source("fennetec.volund","traversal.crouch",0);
    static readonly GameMethod<Action<Character>> RestoreLook=Bind.Method<Action<Character>>(MotionDependencies.UpdateEyeRotation);
    static readonly GameMethod<Func<Character,GameObject>> Visual=Bind.Method<Func<Character,GameObject>>(PresentationDependencies.Visual);
    static readonly GameMethod<Func<GameCamera,Player,Vector3>> BaseOffset=Bind.Method<Func<GameCamera,Player,Vector3>>(PresentationDependencies.Camera);
    static readonly GameMethod<Func<Character,Vector3>> Head=Bind.Method<Func<Character,Vector3>>(PresentationDependencies.Head);
    static readonly GameMethod<Func<ZDO,string,long,long>> GetEnd=Bind.Method<Func<ZDO,string,long,long>>(PresentationDependencies.GetEnd);
    static readonly GameMethod<Action<ZDO,string,long>> SetEnd=Bind.Method<Action<ZDO,string,long>>(PresentationDependencies.SetEnd);
    static readonly GameMethod<Func<ZDO,string,Vector3,Vector3>> GetV=Bind.Method<Func<ZDO,string,Vector3,Vector3>>(PresentationDependencies.GetVector);
    static readonly GameMethod<Action<ZDO,string,Vector3>> SetV=Bind.Method<Action<ZDO,string,Vector3>>(PresentationDependencies.SetVector);
    static readonly GameMethod<Func<ZNet,double>> Clock=Bind.Method<Func<ZNet,double>>(PresentationDependencies.Time);
    static readonly GameStaticGetter<ZNet> Net=Bind.StaticGetter<ZNet>(PresentationDependencies.Net);
    /// <summary>
    /// Keys in the player's networked data: the end time in milliseconds of network time, then the
    /// up, facing and feet-offset vectors of the placed pose. An end of 0 means no pose is shown.
    /// </summary>
    const string EndKey="volund.frame.end";
    const string UpKey="volund.frame.up";
    const string FacingKey="volund.frame.facing";
    const string OffsetKey="volund.frame.offset";
    /// <summary>
    /// Each rig this code has moved, with its bone and its local pose before the first move.
    /// Restore puts that pose back and removes the entry, so the recorded pose is the untilted one.
    /// </summary>
    static readonly Dictionary<Player,(Transform bone,Vector3 position,Quaternion rotation)> Originals=new Dictionary<Player,(Transform,Vector3,Quaternion)>();
    readonly Player player; readonly MotionLease lease; readonly CrouchClaim crouch; readonly bool useVisual;
    /// <summary>
    /// The last pose written to the data and its end; expires 0 means nothing is placed.
    /// unsafePivot keeps the result of the last camera pivot check.
    /// </summary>
    Vector3 offset,up,facing; long expires; bool unsafePivot;
    readonly Volund.Control.TraversalGate gate=new Volund.Control.TraversalGate();
    TraversalFrame(Player p,MotionLease l,CrouchClaim claim,bool visual){player=p;lease=l;crouch=claim;useVisual=visual;}
    /// <summary>
    /// Active until End runs, the lease stops or shutdown is pending. The two interface views below
    /// also require the part the frame was opened with.
    /// </summary>
    public bool IsActive=>!EndReason.HasValue && lease.IsActive && !Guard.ShutdownPending;
    public HoldEnd? EndReason {get;private set;}
    public static TraversalFrame Open(Player p,MotionLease lease,bool input=true,bool presentation=true)
    {
        // Returns null in these cases: a frame is already open; a callback or shutdown is in
        // progress; neither part is asked for; an asked-for service is unusable; or the lease is
        // inactive or drives another subject.
        if(current!=null||Guard.InCallback||Guard.ShutdownPending||(!input&&!presentation)||
            (input&&!Api.IsUsable("traversal-input"))||(presentation&&!Api.IsUsable("oriented-presentation"))||
            !p||lease?.IsActive!=true||lease.Core.Subject!=(object)p)return null;
        try
        {
            // Only the local player whose network view this client owns can be driven. With input,
            // the crouch claim must also be granted, or no frame is made.
            if(p!=Local.Get()||!CreatureBodies.OwnsView(p))return null;
            CrouchClaim claim=input?PlayerHoldsDriver.TraversalCrouch(p,CrouchSource):null;
            if(input&&claim==null)return null;
            return current=new TraversalFrame(p,lease,claim,presentation);
        }catch(Exception e){Fault(input?"traversal-input":"oriented-presentation",nameof(Open),e);return null;}
    }
    bool ITraversalInput.IsActive=>IsActive&&crouch!=null;
    bool IOrientedPresentation.IsActive=>IsActive&&useVisual;
    bool OwnsPlayer=>player && player==Local.Get() && CreatureBodies.OwnsView(player);
    public TraversalActions Blocked {get=>gate.Blocked;set=>gate.Blocked=value;}
    public System.Numerics.Vector2 Move=>IsActive?gate.Move:default;
    public bool TakeJump()=>IsActive&&gate.TakeJump();
    public bool TakeRefusal()=>IsActive&&gate.TakeRefusal();
    public float TakePushSpeed()=>IsActive?gate.TakePushSpeed():0;
    internal static bool HasInput=>current?.crouch!=null;
    /// <summary>
    /// Both gates test the static frame, the service state and ownership again on every call, so
    /// each hook does nothing for other characters and after the frame ends.
    /// </summary>
    static bool Applies(Character p)=>(current?.crouch?.IsActive??false) && current.IsActive && p==current.player && Api.IsUsable("traversal-input") && current.OwnsPlayer;
    static bool Shows(Player p)=>current!=null && current.useVisual && current.IsActive && p==current.player && Api.IsUsable("oriented-presentation") && current.OwnsPlayer;
    internal static bool ReadControls(Player p,Vector3 move,ref Traversal buttons,out bool consumed)
    {
        consumed=false;
        // Returns true whenever it runs without a fault; only a fault returns false. consumed
        // tells the caller that the gate took this update's buttons and the move's horizontal x
        // and z.
        try{if(!Applies(p))return true;
            PlayerHoldsDriver.ClearTraversalLatch(p);
            current.gate.Controls(new System.Numerics.Vector2(move.x,move.z),ref buttons);consumed=true;return true;
        }catch(Exception e){Fault("traversal-input",nameof(ReadControls),e);return false;}
    }
    static bool Allow(Character p,TraversalActions action)
    {
        // A fault lets the action through, after Fault has ended the frame.
        try{return !Applies(p)||!current.gate.Deny(action);
        }catch(Exception e){Fault("traversal-input",action.ToString(),e);return true;}
    }
    static bool Attack(Humanoid __instance)=>Allow(__instance,TraversalActions.Attack);
    static bool UseOn(Humanoid __instance)=>Allow(__instance,TraversalActions.UseOn);
    static bool Interact(Player __instance)=>Allow(__instance,TraversalActions.Interact);
    static bool Item(Humanoid __instance,bool fromInventoryGui)
    {
        // Tool use from the inventory screen always passes. Otherwise it is refused only when the
        // hovered object has an Interactable among its parents and UseOn is denied.
        try{if(fromInventoryGui||!Applies(__instance))return true;
            GameObject hover=Hover.Call(current.player);
            return !hover || hover.GetComponentInParent<Interactable>()==null || !current.gate.Deny(TraversalActions.UseOn);
        }catch(Exception e){Fault("traversal-input",nameof(Item),e);return true;}
    }
    static void Build(Player __instance,ref bool takeInput)
    {
        // Clears takeInput rather than skipping the method, so the game's build update still runs
        // without input.
        try{if(Applies(__instance)&&(current.Blocked&TraversalActions.Build)!=0)takeInput=false;
        }catch(Exception e){Fault("traversal-input",nameof(Build),e);}
    }
    static void Push(Character __instance)
    {
        // Runs after the game's push, so the gate receives this update's push velocity as a
        // magnitude.
        try{if(Applies(__instance))current.gate.Push(PushSpeed.Get(__instance).magnitude);
        }catch(Exception e){Fault("traversal-input",nameof(Push),e);}
    }
    static void Hook(Service service,MethodDependency dep,string name,bool post=false)
    {
        var method=typeof(TraversalFrame).GetMethod(name,BindingFlags.NonPublic|BindingFlags.Static);
        // Every hook uses priority 400. A hook that cannot be installed throws with the dependency
        // id, which fails the whole install.
        if((post?Hooks.Postfix(service,dep,method,400):Hooks.Prefix(service,dep,method,400))==null)throw new InvalidOperationException(dep.Id);
    }
    internal static void InstallInput()
    {
        if(!PlayerHoldsDriver.EnsureTraversalControls())throw new InvalidOperationException("Could not install the shared player controls.");
        Service s=ServiceCatalog.TraversalInput;
        Hook(s,TraversalDependencies.Attack,nameof(Attack));Hook(s,TraversalDependencies.Interact,nameof(Interact));
        Hook(s,TraversalDependencies.Tool,nameof(Item));Hook(s,TraversalDependencies.UseOn,nameof(UseOn));Hook(s,TraversalDependencies.Build,nameof(Build));
        Hook(s,TraversalDependencies.Push,nameof(Push),true);
    }
    static void Fault(string service,string operation,Exception e)
    {if(Api.IsUsable(service))ServiceStates.Fault(service,operation,e);
        // The fault is recorded only while the service is still usable. The frame ends only when
        // it uses the faulting part, but every fault restores all recorded rigs.
        if(service=="traversal-input"?HasInput:current?.useVisual==true)current.End(HoldEnd.ServiceFault);RestoreAll();
    }
    internal static void InputFault(string operation,Exception e)=>Fault("traversal-input",operation,e);
    internal static void LeaseEnded(Volund.Control.LeaseCore core,MotionEnd reason)
    {
        if(current==null||core!=current.lease.Core)return;
        // A preempted lease or one whose player left the world means the player changed, and a
        // faulted lease is a service fault; a pending shutdown overrides both.
        var cause=reason==MotionEnd.Preempted||reason==MotionEnd.WorldLeft?HoldEnd.PlayerChanged:
            reason==MotionEnd.Faulted?HoldEnd.ServiceFault:HoldEnd.Released;
        current.End(Guard.ShutdownPending?HoldEnd.Shutdown:cause);
    }
    static void Depart(Player __instance)
    {
        // When the frame's own player is destroyed, End clears its rig. For any other player, only
        // that player's recorded pose is restored, which also drops its entry.
        try{if(current!=null&&ReferenceEquals(current.player,__instance))current.End(HoldEnd.PlayerChanged);else Restore(__instance);}
        catch(Exception e){Fault("oriented-presentation",nameof(Depart),e);}
    }
    void End(HoldEnd reason,bool cancel=false)
    {
        // Runs once and keeps the first reason. Cancel cancels the crouch claim instead of
        // disposing it.
        if(EndReason.HasValue)return;
        EndReason=reason;current=null;
        if(cancel)crouch?.Cancel();else crouch?.Dispose();
        if(useVisual)ClearSafely();
    }
    public void Dispose()=>End(HoldEnd.Released);
    public void Cancel()=>End(HoldEnd.Released,cancel:true);
    internal static void Shutdown(){current?.End(HoldEnd.Shutdown);RestoreAll();}
    public static bool TryCameraPivot(GameCamera camera,Player p,out Vector3 pivot)
    {
        pivot=default;
        if(!camera||!p||!Api.IsUsable("oriented-presentation"))return false;
        try{if(p!=Local.Get())return false;
            // Only the local player gets a pivot: its position plus the result of the bound camera
            // offset method.
            pivot=p.transform.position+BaseOffset.Call(camera,p);
            return true;
        }catch(Exception e){Fault("oriented-presentation",nameof(TryCameraPivot),e);return false;}
    }
    public bool CameraClear=>IsActive && !unsafePivot;
    internal static void InstallVisual()
    {
        Service s=ServiceCatalog.OrientedPresentation;
        Hook(s,MotionDependencies.PlayerOnDestroy,nameof(Depart));
        Hook(s,PresentationDependencies.Camera,nameof(Pivot),true);
        Hook(s,PresentationDependencies.CameraRay,nameof(CameraRay));
        Hook(s,PresentationDependencies.Tilt,nameof(Tilt),true);
    }
    static ZDO Data(Player p){var view=p.GetComponent<ZNetView>();return view && CreatureBodies.Valid.Call(view)?CreatureBodies.ViewData.Call(view):null;}
    public void Place(System.Numerics.Vector3 feet,System.Numerics.Vector3 normal,System.Numerics.Vector3 tangent,double expiry)
    {
        // Only the frame in the slot can place, and only while it is shown, outside a callback and
        // with a finite expiry.
        try{if(!useVisual||Guard.InCallback||!Shows(player)||current!=this || !double.IsFinite(expiry))return;
            PlaceCore(feet,normal,tangent,expiry);
        }catch(Exception e){Fault("oriented-presentation",nameof(Place),e);}
    }
    void PlaceCore(System.Numerics.Vector3 feet,System.Numerics.Vector3 normal,System.Numerics.Vector3 tangent,double expiry)
    {
        ZDO data=Data(player); if(data==null)return;
        Vector3 off=new Vector3(feet.X,feet.Y,feet.Z)-player.transform.position;
        Vector3 n=new Vector3(normal.X,normal.Y,normal.Z), f=new Vector3(tangent.X,tangent.Y,tangent.Z);
        // Normal and tangent must be close to unit length (squared length above 0.99) and nearly
        // perpendicular (absolute dot below 0.02); otherwise nothing is placed.
        if(!(n.sqrMagnitude>.99f && f.sqrMagnitude>.99f && Mathf.Abs(Vector3.Dot(n,f))<.02f))return;
        // Expiry in seconds becomes whole milliseconds; for example 12.3456 becomes 12345.
        var end=(long)(expiry*1000);
        // The thresholds are squared. The four values are rewritten only when the offset moves
        // more than 1 cm, the facing or up vector moves by more than 0.02, or the end changes.
        if((off-offset).sqrMagnitude>.0001f
            || (f-facing).sqrMagnitude>.0004f || (n-up).sqrMagnitude>.0004f || end!=expires)
        {
            // one coherent frame; writes stay bounded to real change
            SetV.Call(data,OffsetKey,off);SetV.Call(data,UpKey,n);SetV.Call(data,FacingKey,f);SetEnd.Call(data,EndKey,end);
            expires=end;offset=off;up=n;facing=f;
        }
        // The local rig is oriented on every call, whether or not the data changed.
        Orient(player,off,n,f);
    }
    static void Orient(Player p,Vector3 off,Vector3 n,Vector3 f,float blend=1)
    {
        var visual=Visual.Call(p);
        // A visual that is the root transform itself is never tilted, since moving it would move
        // the whole character.
        if(!visual||visual.transform==p.transform)return;
        var bone=visual.transform;
        // Only the first move records the original pose.
        if(!Originals.ContainsKey(p))Originals.Add(p,(bone,bone.localPosition,bone.localRotation));
        // LookRotation points the model's forward along the tangent and its up along the normal. A
        // blend of 1 snaps to the pose; smaller values ease toward it from the current pose.
        bone.SetPositionAndRotation(Vector3.Lerp(bone.position,p.transform.position+off,blend),
            Quaternion.Slerp(bone.rotation,Quaternion.LookRotation(f,n),blend));
        // For the shown local player, the bound eye-rotation method is called after the model
        // moves.
        if(Shows(p))RestoreLook.Call(p);
    }
    static void Tilt(Character __instance,float dt)
    {
        if(!(__instance is Player p) || Guard.ShutdownPending || !Api.IsUsable("oriented-presentation"))return;
        try{UpdateVisual(p,dt);
        }catch(Exception e){Fault("oriented-presentation",nameof(Tilt),e);}
    }
    static void UpdateVisual(Player p,float dt)
    {
        // The local shown frame reapplies its stored pose on each update once something is placed.
        // An open frame with nothing placed leaves the rig as it is.
        if(Shows(p)){if(current.expires!=0)Orient(p,current.offset,current.up,current.facing);return;}
        ZDO data=Data(p);
        var end=data==null?0:GetEnd.Call(data,EndKey,0);
        // A nonzero end on this client's own player, while no frame shows it, is cleared and the
        // rig is restored below. Other players follow a stored pose only while network time in
        // milliseconds is before its end.
        if(end!=0 && p==Local.Get() && CreatureBodies.OwnsView(p)){SetEnd.Call(data,EndKey,0);}
        else if(end>0 && Net.Get() is ZNet net && Clock.Call(net)*1000<end)
        {
            Vector3 n=GetV.Call(data,UpKey,default),f=GetV.Call(data,FacingKey,default),off=GetV.Call(data,OffsetKey,default);
            // Values read from the data are checked again: finite offset, up and facing of unit
            // length within 0.02, and nearly perpendicular. The ease factor is 1-exp(-16 dt); at
            // dt 0.02 it covers about 27% of the remaining gap each update.
            if(float.IsFinite(off.sqrMagnitude) && Mathf.Abs(n.sqrMagnitude-1)<.02f && Mathf.Abs(f.sqrMagnitude-1)<.02f && Mathf.Abs(Vector3.Dot(f,n))<.02f)
                {Orient(p,off,n,f,1-Mathf.Exp(-16*dt));return;}
        }
        // An expired, missing or invalid pose restores the rig.
        Restore(p);
    }
    static void Restore(Player p)
    {
        if(!Originals.TryGetValue(p,out var o))return;
        // The entry is removed before the bone is checked, so a destroyed bone is simply
        // forgotten.
        Originals.Remove(p);
        if(!o.bone)return;
        o.bone.localPosition=o.position;o.bone.localRotation=o.rotation;
    }
    static void RestoreAll()
    {
        // Iterates a copy because Restore removes entries. A failure for one player is warned, and
        // the others are still restored.
        foreach(var p in new List<Player>(Originals.Keys))
            try{Restore(p);}catch(Exception e){VolundPlugin.Warn("Volund: could not restore a traversal rig: "+e.Message);}
    }
    public void Clear() {if(IsActive&&useVisual&&!Guard.InCallback)ClearSafely();}
    void ClearSafely()
    {
        // Clears the local state first, so the hooks stop using the pose even if the data write
        // fails.
        expires=0;unsafePivot=false;
        try{
            // Only a player this client owns has its end cleared in the data. The finally restores
            // the rig even when that write throws.
            try{if(OwnsPlayer)
                {ZDO data=Data(player); if(data!=null)SetEnd.Call(data,EndKey,0);}
            }finally{Restore(player);}
        }catch(Exception e){Fault("oriented-presentation",nameof(Clear),e);}
    }
    static void Pivot(Player player,ref Vector3 __result)
    {
        // Runs after the game computes the camera offset. While a pose is placed, the offset moves
        // to the head when the pivot check there passes, and unsafePivot keeps the result for
        // CameraClear and CameraRay.
        try{if(!Shows(player)||current.expires==0)return;
            Vector3 head=Head.Call(player);
            current.unsafePivot=!FixedSurface.Footprint.PivotClear(player,head);
            if(!current.unsafePivot)__result=head-player.transform.position;
        }catch(Exception e){Fault("oriented-presentation",nameof(Pivot),e);}
    }
    static void CameraRay(ref Vector3 eyePos)
    {
        // The camera ray starts at the head under the same conditions that moved the pivot.
        try{if(current!=null&&Shows(current.player)&&!current.unsafePivot&&current.expires!=0)eyePos=Head.Call(current.player);
        }catch(Exception e){Fault("oriented-presentation",nameof(CameraRay),e);}
    }
}
