/*
 * Runs one add-on's share of paid body holds on every peer, acting as requester, body owner and
 * (on the host) server in turn. A request travels as a Request frame and is admitted by the server
 * as an Operation. The server offers it to the body's owner, which claims the body and answers
 * Ready. The payer is then asked to confirm and pays once. The server fixes the deadline and
 * grants Live, and the owner's first applied command sends Started, which commits the ticket.
 * Frames are queued from the channel and handled only inside Update, which also drives the resend
 * and expiry timers for every role.
 */
namespace Volund;
using System;using System.Collections.Generic;using System.Globalization;using System.Linq;using System.Numerics;using Volund.Bodies;using Volund.Contracts;using Volund.Control;using Volund.Net;
/// <summary>
/// One scope per Source; the same object handles payer tickets, owner drivers and server
/// operations, and Receive routes each frame to whichever roles apply on this peer.
/// </summary>
public sealed class BodyHoldScope:IDisposable{
 /// <summary>
 /// Owner-side state for one claimed body: Prepared is the Ready frame sent during the offer, Live
 /// is the granted frame, and Until is how long the current proof of the grant lasts.
 /// </summary>
 private sealed class Driver{internal object Body;internal ObjectKey Key;internal bool Started;internal BodyLease Lease;internal HoldFrame Prepared,Live;internal byte[] Note;internal IReadOnlyList<HoldSnapshot> Steps;internal double Until,NextReady;}
 /// <summary>
 /// Server-side state for one admitted hold; Secret is the requester's receipt guid and must match
 /// on every payer frame, and Until is the phase timeout.
 /// </summary>
 private sealed class Operation{internal HoldFrame Frame;internal PeerConnection Payer,Owner;internal Guid Secret;internal bool Settled,HasSnapshot,DriveGrantSent;internal double LastSent;internal (bool,long)Identity;internal Phase Phase;internal double Until,Next,RefreshAfter;}
 /// <summary>
 /// Kept by the server after a running hold ends unsettled, so the Ended reply can be resent every
 /// second until the payer answers Settled or the receipt expires.
 /// </summary>
 private sealed class Receipt{internal Guid Secret;internal PeerConnection Destination;internal (bool,long)Identity;internal double Retry,Expires,Deadline;internal string Reason;}
 /// <summary>
 /// Replay filter over the last 512 request sequence numbers from one connection.
 /// </summary>
 internal sealed class RequestWindow{readonly long[] sequence=new long[512];internal long Highest;
  /// <summary>
  /// Rejects zero or negative numbers, numbers that have fallen out of the window and exact
  /// repeats. With Highest 1000, 488 is refused as too old, while 600 is accepted unless slot 600 %
  /// 512 = 88 already holds 600.
  /// </summary>
  internal bool Take(long n){if(n<=0||n<=Highest-sequence.Length||sequence[n%sequence.Length]==n)return false;Highest=Math.Max(n,Highest);sequence[n%sequence.Length]=n;return true;}}
 /// <summary>
 /// Server phases run in declaration order, and comparisons such as Phase &gt;= Starting rely on
 /// that order.
 /// </summary>
 private enum Phase{Offering,Confirming,Starting,Running}
 const string NoLongerActive="Operation is no longer active",Ineligible="Ineligible",LockedOut="Locomotion pause refused";
 internal const string ServerGone="Server connection ended",NoEndHeard="No ending heard from the server";
 /// <summary>
 /// ReceiptSeconds also caps MaxSeconds in the constructor; ReceiptLimit caps payload and prepared
 /// data sizes and the receipt table.
 /// </summary>
 internal const double ReceiptSeconds=60;const int ReceiptLimit=1024;
 readonly HoldService service;readonly Source source;readonly ulong scopeId;readonly Dictionary<Guid,HoldTicket>tickets=new();readonly Queue<ChannelMessage>inbox=new();readonly List<ConsumerAction<HoldEnding>>endingListeners=new();readonly Dictionary<ObjectKey,Driver>drivers=new();
 /// <summary>
 /// Owner bookkeeping per body: versions holds the last handled revision, id and expiry; refused
 /// caches a rejection reason per revision; revoked blocks revisions up to a revoked one; unloaded
 /// remembers renewals that arrived while the body was not loaded.
 /// </summary>
 readonly Dictionary<ObjectKey,(long,Guid,double)>versions=new();readonly Dictionary<ObjectKey,(long,string)>refused=new();readonly Dictionary<ObjectKey,long>revoked=new();readonly Dictionary<ObjectKey,double>unloaded=new();
 /// <summary>
 /// Server bookkeeping: emptyRecords holds the Empty frame, its expiry and the owner it was last
 /// tracked for, for bodies whose hold ended; byTarget indexes operations by body.
 /// </summary>
 readonly Dictionary<PeerConnection,RequestWindow>requests=new();readonly List<PeerConnection>departed=new();readonly Dictionary<Guid,Operation>operations=new();readonly Dictionary<Guid,Receipt>receipts=new();readonly Dictionary<ObjectKey,(HoldFrame,double,PeerConnection)>emptyRecords=new();readonly Dictionary<ObjectKey,Operation>byTarget=new();readonly BodyHoldRules rules;readonly Channel channel;readonly double resend,confirm,max,prepare;readonly bool pause,stopSpin;readonly int perPayer,maxLive;readonly ConsumerFunc<HoldRequest,object,string>admit;readonly ConsumerFunc<HoldRequest,object,HoldPrepare>reserve;readonly ConsumerFunc<HoldSnapshot,object,bool>restore;
 /// <summary>
 /// closing is set by Dispose while leftover tickets or empty records still drain; disposed is set
 /// only by Close.
 /// </summary>
 bool disposed,closing;
 IHoldWorld World=>service.World;PeerProtocol Peers=>service.Peers;
 internal Source Source=>source;internal bool Closing=>closing&&!disposed;
 internal BodyHoldScope(HoldService service,Source source,BodyHoldRules rules){this.service=service;this.source=source;this.rules=rules??throw new ArgumentNullException(nameof(rules));resend=rules.ResendSeconds;confirm=rules.ConfirmSeconds;max=rules.MaxSeconds;prepare=rules.PrepareSeconds;perPayer=rules.MaxPerPayer;maxLive=rules.MaxLiveHolds;pause=rules.PauseLocomotion;stopSpin=rules.SuppressSpinWhileDriven;
  // Accepted ranges: resend 0.2 to 2 s, confirm at least HoldDispatch.MinimumConfirmation(resend)
  // and finite, max above 0 and at most 60 s, prepare positive and finite, 1 to 4 holds per payer
  // and 1 to 512 live holds.
  if(!source.IsValid||!(resend>=.2)||!(resend<=2)||confirm<HoldDispatch.MinimumConfirmation(resend)||!double.IsFinite(confirm)||!(max>0)||!(max<=ReceiptSeconds)||prepare<=0||!double.IsFinite(prepare)||perPayer<1||perPayer>4||maxLive<1||maxLive>512)throw new ArgumentException("Invalid body hold configuration.");
  admit=ConsumerFunc<HoldRequest,object,string>.Narrowed<HoldRequest>(rules.ServerAdmit);reserve=new ConsumerFunc<HoldRequest,object,HoldPrepare>(rules.OwnerPrepare);restore=new ConsumerFunc<HoldSnapshot,object,bool>(rules.OwnerRestore);
  // The plugin guid is prefixed with its length so that guid and name pairs such as "ab"+"c" and
  // "a"+"bc" give different scope strings and scope ids.
  string scope="holds.1."+source.PluginGuid.Length.ToString(CultureInfo.InvariantCulture)+"/"+source.PluginGuid+source.Name;scopeId=HoldNote.Scope(scope);
  // Incoming messages are only queued here; they are decoded and handled later in Update.
  channel=Peers.Open(new Source("volund",scope,0),4096,m=>inbox.Enqueue(m),null);}
 /// <summary>
 /// Remove drops only the most recently added matching listener, so a handler added twice must be
 /// removed twice.
 /// </summary>
 public event Action<HoldEnding>OperationEnded{add{if(value!=null)endingListeners.Add(new ConsumerAction<HoldEnding>(value));}remove{for(int i=endingListeners.Count-1;i>=0;i--)if(endingListeners[i].Wraps(value)){endingListeners.RemoveAt(i);return;}}}
 /// <summary>
 /// Iterates a copy so a listener may unsubscribe while being notified; listener errors are logged
 /// as warnings rather than thrown.
 /// </summary>
 internal void NotifyEnding(HoldEnding ending){if(endingListeners.Count==0)return;foreach(var listener in endingListeners.ToArray()){listener.Notify(service.Guard,ending,out var error);if(error!=null)World.Warn(error);}}
 /// <summary>
 /// The ticket is always returned. An invalid request, or one made while closing, is aborted
 /// immediately and is never added to tickets or sent. Sequence comes from a counter on the
 /// service, so it keeps rising across scopes for the request window on the server.
 /// </summary>
 public HoldTicket Request(ObjectKey target,byte[]payload,double seconds,Func<bool> tryPay,Action<HoldOutcome> refund,Action<HoldOutcome> outcome){if(refund==null||outcome==null)throw new ArgumentNullException();var f=new HoldFrame{Op=HoldOp.Request,Id=World.NewId(),Receipt=World.NewId(),Target=target,Seconds=seconds,Session=Peers.Server,Sequence=++service.NextRequest};var t=new HoldTicket(f,tryPay,refund,outcome){RequestConnection=Peers.Connection(Peers.Server)};
  if(closing||disposed||!World.Available||!target.IsValid||payload==null||payload.Length>ReceiptLimit||!(seconds>0)||!(seconds<=max)||Peers.Connection(Peers.Server).Peer==0){Finish(t,f,HoldOutcomeKind.Aborted);return t;}
  // ConfirmBy bounds the wait for a Confirm before payment. With prepare 1 and confirm 2 it lies 5
  // s ahead, and it is extended once payment succeeds.
  f.WorldUid=World.WorldUid;f.Payload=(byte[])payload.Clone();tickets.Add(t.Id,t);service.Know(t.Id,RetireSeconds);t.Next=World.Now+.25;t.ConfirmBy=World.Now+3*prepare+confirm;channel.ToServer(f.Encode());return t;}
 /// <summary>
 /// On the server an operation ends at once; elsewhere the ticket is marked Releasing, so Update
 /// keeps resending Release until the server answers.
 /// </summary>
 public bool Release(Guid holdId){if(closing||disposed)return false;if(Peers.IsServer&&operations.TryGetValue(holdId,out var operation)){End(operation,"Released");return true;}if(!tickets.TryGetValue(holdId,out var t))return false;t.Releasing=true;channel.ToServer(t.Frame.Copy(HoldOp.Release).Encode());return true;}
 public int Read(ObjectKey target,List<HoldObservation>into){if(into==null)throw new ArgumentNullException(nameof(into));if(!ReadNote(target,out var n))return 0;into.Add(n);return 1;}
 bool ReadNote(ObjectKey target,out HoldObservation note){note=default;if(closing||disposed||!target.IsValid||Peers.Connection(Peers.Server).Peer==0||World.Loaded(target)==null)return false;return HoldNote.Read(World.Read(target,"hold-note.v1"),target,scopeId,World.WorldUid,Peers.Server,World.WorldTime,out note);}
 /// <summary>
 /// Only the body's current owner may ask the server to resend the grant, naming the hold id and
 /// revision found in the body's note.
 /// </summary>
 public bool Refresh(ObjectKey target){if(!ReadNote(target,out var n)||World.Owner(target)!=Peers.Local)return false;var f=new HoldFrame{Op=HoldOp.Refresh,Id=n.HoldId,Target=target,WorldUid=World.WorldUid,Session=Peers.Server,Revision=n.Revision};return Sent(channel.ToServer(f.Encode()));}
 /// <summary>
 /// A ticket finishes at most once as Committed or Aborted while Pending, and Ended is accepted
 /// only after Committed. Committed tickets stay in tickets so Ended can still arrive. The refund
 /// runs only for an aborted, paid ticket, and Paid is cleared first so it runs once.
 /// </summary>
 void Finish(HoldTicket t,HoldFrame frame,HoldOutcomeKind kind){if(kind==HoldOutcomeKind.Ended?!t.Committed:!t.Pending)return;t.Pending=false;t.Committed=kind==HoldOutcomeKind.Committed;if(!t.Committed)tickets.Remove(t.Id);var outcome=new HoldOutcome(frame,kind);if(kind==HoldOutcomeKind.Aborted&&t.Paid){t.Paid=false;t.Refund.Notify(service.Guard,outcome,out var refundError);if(refundError!=null)World.Warn(refundError);}t.Outcome.Notify(service.Guard,outcome,out var error);if(error!=null)World.Warn(error);}
 /// <summary>
 /// Ended and Committed are acknowledged with Settled before the ticket lookup, so the server can
 /// drop its receipt even when this peer no longer knows the ticket. The pay callback runs only on
 /// the first Confirm; later Confirms just repeat the Paid or Unpaid answer. After a successful
 /// payment ConfirmBy is widened to cover the hold length plus the receipt lifetime.
 /// </summary>
 void Payer(HoldFrame f){if(f.Op==HoldOp.Ended||f.Op==HoldOp.Committed)channel.ToServer(f.Copy(HoldOp.Settled).Encode());if(!tickets.TryGetValue(f.Id,out var t)||t.Frame.Receipt!=f.Receipt)return;switch(f.Op){case HoldOp.Confirm:if(!t.Pending||t.Releasing||(!t.Attempted&&(World.Now>=t.ConfirmBy||!Peers.IsCurrent(t.RequestConnection))))break;if(!t.Attempted){t.Attempted=true;t.Paying=true;var paid=t.Pay.Call(service.Guard,_=>!closing&&!disposed,this,out var ok,out var error);t.Paying=false;t.Paid=ok;if(ok){World.Paid(t.Id);t.ConfirmBy=World.Now+t.Frame.Seconds+3*prepare+confirm+ReceiptSeconds;}if(error!=null)World.Warn(error);if(!paid){var abort=t.Frame.Copy(HoldOp.Release);abort.Reason="Scope closed during payment";channel.ToServer(abort.Encode());Finish(t,abort,HoldOutcomeKind.Aborted);break;}}
channel.ToServer(t.Frame.Copy(t.Paid?HoldOp.Paid:HoldOp.Unpaid).Encode());break;
  // Missing reports the ticket's own deadline, and a committed ticket ends rather than aborts.
  case HoldOp.Missing:f.Deadline=t.Frame.Deadline;Finish(t,f,t.Committed?HoldOutcomeKind.Ended:HoldOutcomeKind.Aborted);break;
  // EndBy is how long to wait without a server before ending locally. With deadline 130, world
  // time 100 and seconds 60, Left gives 30, so EndBy is now + 30 + confirm.
  case HoldOp.Committed:if(t.Pending)t.EndBy=World.Now+Left(f,t.Frame.Seconds)+confirm;t.Frame.Deadline=f.Deadline;Finish(t,f,HoldOutcomeKind.Committed);break;
  case HoldOp.Aborted:Finish(t,f,HoldOutcomeKind.Aborted);break;
  // An Ended that arrives before Committed is first reported as Committed, so outcome listeners
  // always see the commit before the end.
  case HoldOp.Ended:if(t.Pending)Finish(t,f,HoldOutcomeKind.Committed);Finish(t,f,HoldOutcomeKind.Ended);break;}}
 /// <summary>
 /// Frames from stale connections, another server session or another world are dropped before any
 /// role sees them.
 /// </summary>
 internal void Receive(PeerConnection connection,bool fromServer,HoldFrame f){if(!Peers.IsCurrent(connection)||f==null||f.Session!=Peers.Server||f.WorldUid!=World.WorldUid)return;
  if(service.Retired(f.Id)){Retired(connection,fromServer,f);return;}
  // While closing, owner handling is limited to Empty and Revoke, so bodies can still be released
  // but no new drive is taken. On the host the same frame then also reaches the server handler.
  if(fromServer){Payer(f);if(!closing||f.Op==HoldOp.Empty||f.Op==HoldOp.Revoke)Owner(f);}
  if(Peers.IsServer)Server(connection,f);}
 /// <summary>
 /// Ids that the service has retired still let owners drop the body and still let requesters learn
 /// the hold is gone.
 /// </summary>
 void Retired(PeerConnection connection,bool fromServer,HoldFrame f){
  if(fromServer&&(f.Op==HoldOp.Revoke||f.Op==HoldOp.Empty))Owner(f);
  if(Peers.IsServer&&f.Receipt!=Guid.Empty&&(f.Op==HoldOp.Request||f.Op==HoldOp.Query||f.Op==HoldOp.Release))Reply(connection,f,HoldOp.Missing,NoLongerActive,0);}
 /// <summary>
 /// Remaining world time clamped to 0 to seconds; a non-finite deadline falls back to the full
 /// length.
 /// </summary>
 double Left(HoldFrame committed,double seconds){var n=committed.Deadline-World.WorldTime;return double.IsFinite(n)?Math.Min(Math.Max(n,0),seconds):seconds;}
 /// <summary>
 /// Upper bound on how long any frame for a hold id can still matter; ids are known to the service
 /// for this long.
 /// </summary>
 double RetireSeconds=> max+3*prepare+Math.Max(confirm,service.LongestConfirm)+ReceiptSeconds;
 internal void Update(){while(!disposed&&inbox.Count>0){var m=inbox.Dequeue();Receive(m.Connection,m.FromServer,HoldFrame.Decode(m.Payload));}if(disposed)return;
  // Per ticket, only the first matching case applies, in this order: requester connection lost
  // before paying, confirm window passed, no server connection, session changed, committed past
  // EndBy plus confirm, then periodic resend. Resends go every 0.25 s, or 1 s once committed, and
  // only Request frames keep the payload.
  if(tickets.Count>0)foreach(var t in tickets.Values.ToArray()){if(t.Pending&&!t.Attempted&&!Peers.IsCurrent(t.RequestConnection)){var aborted=t.Frame.Copy(HoldOp.Aborted);aborted.Reason="Requester connection ended before payment";Finish(t,aborted,HoldOutcomeKind.Aborted);}else if(t.Pending&&World.Now>=t.ConfirmBy){var release=t.Frame.Copy(HoldOp.Release);release.Reason=t.Attempted?"Payment outcome unavailable":"No payment confirmation";channel.ToServer(release.Encode());Finish(t,release,HoldOutcomeKind.Aborted);}else if(Peers.Server==0||Peers.Connection(Peers.Server).Peer==0){if(t.Committed&&World.Now>=t.EndBy){var ended=t.Frame.Copy(HoldOp.Ended);ended.Reason=ServerGone;Finish(t,ended,HoldOutcomeKind.Ended);}}else if(t.Frame.Session!=Peers.Server)Finish(t,t.Frame,t.Committed?HoldOutcomeKind.Ended:HoldOutcomeKind.Aborted);else if(t.Committed&&World.Now>=t.EndBy+confirm){var ended=t.Frame.Copy(HoldOp.Ended);ended.Reason=NoEndHeard;Finish(t,ended,HoldOutcomeKind.Ended);}else if(World.Now>=t.Next){t.Next=World.Now+(t.Committed?1:.25);var op=t.Releasing?HoldOp.Release:(t.Attempted||t.Committed?HoldOp.Query:HoldOp.Request);var f=t.Frame.Copy(op);if(op!=HoldOp.Request)f.Payload=Array.Empty<byte>();channel.ToServer(f.Encode());}}
  TickOwner();if(Peers.IsServer)TickServer();
  // The deferred close from Dispose happens here, once tickets, operations and empty records have
  // all drained.
  if(closing&&tickets.Count==0&&operations.Count==0&&emptyRecords.Count==0)Close();}
 /// <summary>
 /// Drops all owner and server state without sending anything; endings are still queued for every
 /// live operation.
 /// </summary>
 internal void Reset(string reason){foreach(var operation in operations.Values)QueueEnding(operation,reason);foreach(var driver in drivers.Values)driver.Lease.Dispose();drivers.Clear();versions.Clear();refused.Clear();revoked.Clear();unloaded.Clear();emptyRecords.Clear();requests.Clear();operations.Clear();byTarget.Clear();receipts.Clear();inbox.Clear();}
 /// <summary>
 /// Server operations end normally, and pending tickets switch to Release so Update keeps sending
 /// it. Owner drivers drop their notes and leases immediately. Close waits if tickets or empty
 /// records remain.
 /// </summary>
 public void Dispose(){if(closing||disposed)return;closing=true;foreach(var operation in operations.Values.ToArray())End(operation,"Scope closed");foreach(var t in tickets.Values)t.Releasing=true;foreach(var driver in drivers.Values){if(driver.Live!=null)World.Remove(driver.Key,driver.Live.Id,false,false);driver.Lease.Dispose();}drivers.Clear();unloaded.Clear();if(tickets.Count==0&&emptyRecords.Count==0)Close();}
 /// <summary>
 /// Tickets whose pay callback is still running are skipped here. Release is sent only when the
 /// server connection is still current.
 /// </summary>
 internal void Close(){disposed=true;foreach(var t in tickets.Values.ToArray())if(!t.Paying){var f=t.Frame.Copy(HoldOp.Release);f.Reason="Body hold service stopped";Finish(t,f,t.Committed?HoldOutcomeKind.Ended:HoldOutcomeKind.Aborted);if(Peers.IsCurrent(Peers.Connection(Peers.Server)))channel.ToServer(f.Encode());}
  foreach(var key in emptyRecords.Keys)service.Dispatch.Forget(key,source);
  foreach(var operation in operations.Values){service.Targets.Remove(operation.Frame.Target);service.Dispatch.Forget(operation.Frame.Target,source);}
  // Payers get Ended for running holds and Aborted for the others, before Reset clears the
  // operations.
  foreach(var operation in operations.Values)Reply(operation.Payer,ForPayer(operation),operation.Phase==Phase.Running?HoldOp.Ended:HoldOp.Aborted,"Body hold service stopped",operation.Frame.Deadline);
  foreach(var operation in operations.Values)World.Remove(operation.Frame.Target,operation.Frame.Id,false,false);
  foreach(var driver in drivers.Values)if(driver.Live!=null)World.Remove(driver.Key,driver.Live.Id,false,false);Reset("Body hold service stopped");channel.Dispose();service.Remove(source);}
 void Owner(HoldFrame f){
  // A revoke applies only when its revision is not older than the last one handled. It then
  // removes the matching live driver and note and blocks this and earlier revisions. Revoked is
  // answered even for stale revokes so the server's authority can acknowledge it.
  if(f.Op==HoldOp.Revoke){versions.TryGetValue(f.Target,out var pendingBefore);if(pendingBefore.Item1<=f.Revision){if(drivers.TryGetValue(f.Target,out var state)&&(state.Live?.Id)==f.Id&&state.Live.Revision<=f.Revision)Drop(f.Target);World.Remove(f.Target,f.Id,false,false);versions[f.Target]=(f.Revision,default,World.Now+confirm);revoked[f.Target]=f.Revision;}channel.ToServer(f.Copy(HoldOp.Revoked).Encode());return;}
  if(f.Op!=HoldOp.Offer&&f.Op!=HoldOp.Live&&f.Op!=HoldOp.Empty)return;
  if(!f.Target.IsValid||f.Id==Guid.Empty||World.Owner(f.Target)!=Peers.Local)return;
  var body=World.Loaded(f.Target);versions.TryGetValue(f.Target,out var pending);drivers.TryGetValue(f.Target,out var driver);if(revoked.TryGetValue(f.Target,out var blocked)&&f.Revision<=blocked)return;
  // Grants must be at least as new as the last version, carry the current probe epoch, and a probe
  // no later than the last one sent. They must also arrive within confirm seconds of that probe.
  if(f.Revision<pending.Item1||f.ProbeEpoch!=service.ProbeEpoch||f.Probe<0||service.LastProbe<f.Probe||World.Now>=f.Probe+confirm)return;
  // The grant counts as proven until this time; a probe at 10.0 with confirm 2 and ConfirmFor 1.5
  // gives 11.5.
  var proved=f.Probe+Math.Min(confirm,f.ConfirmFor);
  // The two World.Remove flags are true only when the recorded version differs from this Empty.
  // Seen tells the server it may withdraw the empty record.
  if(f.Op==HoldOp.Empty){if(World.Now>=proved)return;refused.Remove(f.Target);versions[f.Target]=(f.Revision,f.Id,World.Now+confirm);Drop(f.Target);var differ=pending.Item1!=f.Revision||pending.Item2!=f.Id;World.Remove(f.Target,f.Id,differ,differ);channel.ToServer(f.Copy(HoldOp.Seen).Encode());return;}
  service.Know(f.Id,RetireSeconds);
  // A hold id already recorded as ended for this body is never driven again.
  if(body==null||pending.Item2==f.Id)return;
  if(f.Op==HoldOp.Live&&(!(World.WorldTime<f.Deadline)||World.Now>=proved))return;
  // A driver left over from another body instance, an inactive lease or an expired proof is
  // discarded before the frame is handled.
  if(driver!=null&&(body!=driver.Body||!driver.Lease.IsActive||World.Now>=driver.Until)){Drop(f.Target);driver=null;}
  // A repeated Offer for the prepared id only resends Ready, at most once per resend interval. A
  // new offer claims the body, asks the consumer to prepare and pauses locomotion. Any failure
  // releases the claim and answers Decline.
  if(f.Op==HoldOp.Offer){if(driver?.Live!=null)return;if(driver?.Prepared?.Id==f.Id){if(World.Now>=driver.NextReady)SendReady(driver);return;}if(driver!=null)return;driver=Claim(body,f);if(driver==null)Reject(f,HoldOp.Decline,"Body claim refused");else{var identity=new PeerIdentity(f.Requester,"","",PeerBackend.Other,f.Player,default);if(!reserve.Call(service.Guard,new HoldRequest(f,identity),body,_=>CurrentDriver(_),driver,out var prepared,out var consumerError)||prepared.Data==null||prepared.Data.Length>ReceiptLimit||consumerError!=null){Drop(f.Target);Reject(f,HoldOp.Decline,Consumer(consumerError??prepared.Reason)??"Preparation refused");return;}if(!Pause(driver)){Drop(f.Target);Reject(f,HoldOp.Decline,"Locomotion pause refused");return;}versions[f.Target]=(f.Revision,default,World.Now+confirm);driver.Prepared=f.Copy(HoldOp.Ready).WithoutData();driver.Prepared.Data=(byte[])prepared.Data.Clone();SendReady(driver);}return;}
  // A revision that was refused earlier gets the same rejection again without calling the
  // consumer.
  if(refused.TryGetValue(f.Target,out var rejected)&&rejected.Item1==f.Revision){Reject(f,HoldOp.Rejected,rejected.Item2);return;}
  // A Live matching the current grant is a renewal: it extends the proof and resends Started.
  if(driver?.Live?.Id==f.Id&&driver.Live.Revision==f.Revision){World.Observed(f.Id,f.Deadline);driver.Until=Math.Max(driver.Until,proved);ReportStart(f,driver,true);return;}
  if(driver!=null&&driver.Prepared?.Id!=f.Id){Drop(f.Target);driver=null;}
  // Having no driver here means the Live arrived without a prior offer on this peer, such as after
  // an owner change, so the body is claimed and restored from the snapshot.
  var restoring=driver==null;driver??=Claim(body,f);if(driver==null)return;var snapshot=new HoldSnapshot(f);
  if(restoring){if(!restore.Call(service.Guard,snapshot,body,_=>CurrentDriver(_),driver,out var done,out var restoreError)||!done||restoreError!=null){Drop(f.Target);refused[f.Target]=(f.Revision,Consumer(restoreError)??"Restoration refused");Reject(f,HoldOp.Rejected,refused[f.Target].Item2);return;}}
  if(restoring&&!Pause(driver)){Drop(f.Target);refused[f.Target]=(f.Revision,LockedOut);Reject(f,HoldOp.Rejected,LockedOut);return;}
  // The lease starts driving only once activated; the note written to the body lets ReadNote and
  // the server's MatchesNote recognise the hold.
  if(!driver.Lease.Activate()){Drop(f.Target);return;}versions[f.Target]=(f.Revision,default,World.Now+confirm);World.Observed(f.Id,f.Deadline);driver.Live=f;driver.Steps=Array.AsReadOnly(new[]{snapshot});driver.Until=proved;driver.Note=HoldNote.Encode(f,scopeId);PublishChangedNote(driver);}
 /// <summary>
 /// For a body that is not loaded, the latest proof time is kept in unloaded so TickOwner can ask
 /// for a refresh once it loads. A renewal that no longer matches the live driver is turned into a
 /// Refresh request.
 /// </summary>
 internal void Renew(HoldFrame f){if(disposed||closing||World.Owner(f.Target)!=Peers.Local||f.ProbeEpoch!=service.ProbeEpoch||f.Probe<0||f.Probe>service.LastProbe||World.Now>=f.Probe+Math.Min(confirm,f.ConfirmFor))return;var proved=f.Probe+Math.Min(confirm,f.ConfirmFor);if(World.Loaded(f.Target)==null){unloaded[f.Target]=unloaded.TryGetValue(f.Target,out var old)?Math.Max(old,proved):proved;return;}unloaded.Remove(f.Target);if(drivers.TryGetValue(f.Target,out var state)&&CurrentDriver(state)&&state.Live?.Id==f.Id&&state.Live.Revision==f.Revision&&World.WorldTime<state.Live.Deadline&&World.Now<state.Until){state.Until=Math.Max(state.Until,proved);PublishChangedNote(state);}else{f.Op=HoldOp.Refresh;channel.ToServer(f.Encode());}}
 /// <summary>
 /// The note is written only when its bytes differ from what the body already holds.
 /// </summary>
 void PublishChangedNote(Driver driver){if(!driver.Note.AsSpan().SequenceEqual(World.Read(driver.Key,"hold-note.v1")))World.Write(driver.Body,"hold-note.v1",driver.Note);}
 void SendReady(Driver d){d.NextReady=World.Now+resend;channel.ToServer(d.Prepared.Encode());}
 void ReportStart(HoldFrame f,Driver d,bool retry=false){
  // Started is sent only after the lease has applied a command, and only once unless this is a
  // renewal retry.
  if(d.Lease.CommandsApplied==0||(d.Started&&!retry))return;d.Started=true;channel.ToServer(f.Copy(HoldOp.Started).WithoutData().Encode());}
 void Reject(HoldFrame f,HoldOp op,string reason){var n=f.Copy(op);n.Data=n.Payload=Array.Empty<byte>();n.Reason=reason;channel.ToServer(n.Encode());}
 /// <summary>
 /// Succeeds without pausing when pausing is disabled or the body's adapter has no locomotion.
 /// </summary>
 bool Pause(Driver d)=>!pause||d.Lease.Subject.Adapter is not IBodyLocomotion||d.Lease.PauseLocomotion();
 /// <summary>
 /// A consumer reason equal to the internal lock-out text is reported as "Preparation refused".
 /// </summary>
 static string Consumer(string reason)=>reason==LockedOut?"Preparation refused":reason;
 bool CurrentDriver(Driver d)=>!disposed&&World.Available&&d.Lease.IsActive&&World.Owner(d.Key)==Peers.Local&&World.Loaded(d.Key)==d.Body;
 /// <summary>
 /// The unactivated claim lasts 3 * prepare. The step callback disposes its own lease and returns
 /// zero once the driver is no longer current, has no live grant, or is past its proof or deadline.
 /// </summary>
 Driver Claim(object body,HoldFrame f){var d=new Driver{Body=body,Key=f.Target,Until=World.Now+3*prepare};d.Lease=World.Claim(body,source,(frame,dt)=>{if(!CurrentDriver(d)||d.Live==null||World.Now>=d.Until||World.WorldTime>=d.Live.Deadline){d.Lease.Dispose();return Vector3.Zero;}return rules.Step(frame,dt,d.Steps);});if(d.Lease==null)return null;d.Lease.DeferControlUntilActivation();if(stopSpin)d.Lease.SuppressSpinWhileDriven();drivers.Add(f.Target,d);return d;}
 void Drop(ObjectKey key){if(drivers.Remove(key,out var driver))driver.Lease.Dispose();}
 void TickOwner(){
  // Versions, refusals and revocations for bodies with no driver are forgotten once their expiry
  // passes; entries with an infinite expiry stay.
  if(versions.Count>0)foreach(var item in versions.ToArray())if(!drivers.ContainsKey(item.Key)&&World.Now>=item.Value.Item3){versions.Remove(item.Key);refused.Remove(item.Key);revoked.Remove(item.Key);}
  // A driver past its deadline records its id with infinite expiry so that grant is never taken
  // again. A driver that lost its lease, body or proof is dropped, and a Refresh is sent if the
  // body is still owned and loaded.
  if(drivers.Count>0)foreach(var pair in drivers.ToArray()){var d=pair.Value;if(d.Live!=null&&World.WorldTime>=d.Live.Deadline){versions[pair.Key]=(d.Live.Revision,d.Live.Id,double.PositiveInfinity);World.Remove(pair.Key,d.Live.Id,false,false);Drop(pair.Key);}
   else if(!CurrentDriver(d)||World.Now>=d.Until){Drop(pair.Key);if(d.Live!=null&&World.Owner(pair.Key)==Peers.Local&&World.Loaded(pair.Key)!=null){unloaded.Remove(pair.Key);channel.ToServer(d.Live.Copy(HoldOp.Refresh).WithoutData().Encode());}}else if(d.Live!=null)ReportStart(d.Live,d,false);}
  // Remembered renewals retry through Refresh until one is sent, a current live driver exists or
  // the proof time passes.
  if(unloaded.Count>0)foreach(var item in unloaded.ToArray()){if(World.Now>=item.Value)unloaded.Remove(item.Key);else if(World.Loaded(item.Key)!=null&&World.Owner(item.Key)==Peers.Local){if(drivers.TryGetValue(item.Key,out var driver)&&driver.Live!=null&&CurrentDriver(driver))unloaded.Remove(item.Key);else if(Refresh(item.Key))unloaded.Remove(item.Key);}}}
 /// <summary>
 /// Counts open operations and unexpired receipts tied to the same payer identity or the same
 /// connection, which is what the per-payer limit uses.
 /// </summary>
 internal int Count((bool,long)payer,PeerConnection from)=>operations.Values.Count(op=>op.Identity==payer||op.Payer==from)+receipts.Values.Count(r=>r.Identity==payer||r.Destination==from);
 internal int CountOwner(PeerConnection owner)=>operations.Values.Count(op=>Current(op)==owner);
 internal int RunningCount=>operations.Values.Count(o=>o.Phase==Phase.Running);
 /// <summary>
 /// Yields target, current owner connection, deadline, revision and whether a Live grant has been
 /// sent for each running hold.
 /// </summary>
 internal IEnumerable<(ObjectKey Key,PeerConnection Owner,double RequestedAt,long ClaimId,bool Releasing)>Running=>operations.Values.Where(o=>o.Phase==Phase.Running).Select(o=>(o.Frame.Target,Current(o),o.Frame.Deadline,o.Frame.Revision,o.LastSent!=0));
 /// <summary>
 /// The indexer throws if no operation holds this key.
 /// </summary>
 internal void EndOverflow(ObjectKey key){End(byTarget[key],"Owner renewal capacity reached");}
 void Server(PeerConnection from,HoldFrame f){
  if(f.Op==HoldOp.Revoked){service.Authority.Acknowledge(this,f,from);return;}
  if(f.Id==Guid.Empty)return;
  // Seen clears an empty record only for the same id and revision and only from the body's current
  // owner.
  if(f.Op==HoldOp.Seen&&emptyRecords.TryGetValue(f.Target,out var empty)&&f.Id==empty.Item1.Id&&f.Revision==empty.Item1.Revision&&from==Peers.Connection(World.Owner(f.Target))){service.Authority.Withdraw(this,empty.Item1);emptyRecords.Remove(f.Target);service.Dispatch.Forget(f.Target,source);return;}
  // For an id with no operation, a matching receipt answers Settled by removal, and Request, Query
  // or Release by repeating Ended. Requests and releases pass through the replay window, and only
  // a Request with a new sequence is admitted; everything else with a receipt gets Missing.
  if(!operations.TryGetValue(f.Id,out var operation)){if(receipts.TryGetValue(f.Id,out var done)){if(f.Receipt!=done.Secret)return;if(f.Op==HoldOp.Settled)receipts.Remove(f.Id);else if(f.Op==HoldOp.Request||f.Op==HoldOp.Query||f.Op==HoldOp.Release)Reply(from,f,HoldOp.Ended,done.Reason,done.Deadline);return;}
   if(f.Receipt==Guid.Empty)return;
   if(f.Op==HoldOp.Request||f.Op==HoldOp.Release){if(!requests.TryGetValue(from,out var window))requests.Add(from,window=new RequestWindow());if(window.Take(f.Sequence)&&f.Op==HoldOp.Request){Admit(from,f);return;}}
   if(f.Op==HoldOp.Query||f.Op==HoldOp.Release||f.Op==HoldOp.Request)Reply(from,f,HoldOp.Missing,NoLongerActive,0);return;}
  // A settled running hold needs no receipt when it ends.
  if(f.Op==HoldOp.Settled&&operation.Secret==f.Receipt&&operation.Phase==Phase.Running){operation.Settled=true;return;}
  // A matching receipt moves the payer to the connection it arrived on. Before Running, queries
  // get no direct answer, because Confirm frames come from TickServer.
  if(f.Op==HoldOp.Request||f.Op==HoldOp.Query||f.Op==HoldOp.Release){if(operation.Secret!=f.Receipt)return;operation.Payer=from;if(f.Op==HoldOp.Release){End(operation,"Released");return;}if(operation.Phase==Phase.Running)Reply(from,f,HoldOp.Committed,"",operation.Frame.Deadline);return;}
  // Payment counts only from the recorded payer during Confirming. Unpaid, an expired reservation
  // or an owner change ends the hold.
  if(f.Op==HoldOp.Paid||f.Op==HoldOp.Unpaid){if(from!=operation.Payer||operation.Secret!=f.Receipt||operation.Phase!=Phase.Confirming)return;if(f.Op==HoldOp.Unpaid||World.Now>=operation.Until||Current(operation)!=operation.Owner){End(operation,"Payment declined or reservation expired");return;}
   // The deadline is fixed only now, after payment, from world time; the fresh revision
   // invalidates earlier grants, and the owner has prepare seconds to report Started.
   operation.Phase=Phase.Starting;operation.Frame.Start=World.WorldTime;operation.Frame.Deadline=operation.Frame.Start+operation.Frame.Seconds;operation.Frame.Revision=++service.Revision;operation.Until=World.Now+prepare;return;}
  // Every remaining frame must come from the recorded owner, who must still own the body, before
  // the phase timeout.
  if(from!=operation.Owner||from!=Current(operation)||World.Now>=operation.Until)return;
  // After Ready, Next is zeroed so the payer's Confirm goes out on the next tick; the revision
  // check below then returns, since Confirming precedes Starting.
  if(operation.Phase==Phase.Offering&&(f.Op==HoldOp.Ready||f.Op==HoldOp.Decline)){if(f.Op==HoldOp.Decline){End(operation,f.Reason);return;}operation.Frame.Data=f.Data;operation.Phase=Phase.Confirming;operation.Until=World.Now+prepare;operation.Next=0;}
  if(f.Revision!=operation.Frame.Revision||operation.Phase<Phase.Starting)return;
  // Refresh requests are honoured at most once per resend interval and clear HasSnapshot until the
  // owner reports Started again.
  if(f.Op==HoldOp.Refresh&&World.Now>=operation.RefreshAfter){operation.HasSnapshot=false;service.Dispatch.Refresh(operation.Frame.Target,from,World.Now,source);operation.RefreshAfter=World.Now+resend;}
  if(f.Op==HoldOp.Started)operation.HasSnapshot=true;
  if(f.Op==HoldOp.Rejected){End(operation,f.Reason);return;}
  // Committed is sent kept so it can still reach the payer after a brief disconnect.
  if(f.Op==HoldOp.Started&&operation.Phase==Phase.Starting&&World.WorldTime<operation.Frame.Deadline){operation.Phase=Phase.Running;operation.Until=double.PositiveInfinity;Reply(operation.Payer,ForPayer(operation),HoldOp.Committed,"",operation.Frame.Deadline,true);}}
 PeerConnection Current(Operation op)=>Peers.Connection(World.Owner(op.Frame.Target));
 /// <summary>
 /// Payer-facing copy carrying the receipt secret and no payload or data.
 /// </summary>
 static HoldFrame ForPayer(Operation op){var f=op.Frame.Copy(HoldOp.Confirm);f.Receipt=op.Secret;f.Data=f.Payload=Array.Empty<byte>();return f;}
 /// <summary>
 /// With prepare 1 and confirm 2 this is 5 s; it never exceeds 30 s.
 /// </summary>
 double ReplyKeepSeconds=>Math.Min(30,3*prepare+confirm);
 /// <summary>
 /// Replies to connections that are no longer current are silently skipped.
 /// </summary>
 void Reply(PeerConnection to,HoldFrame frame,HoldOp kind,string reason,double deadline,bool keep=false){if(!Peers.IsCurrent(to))return;var n=frame.Copy(kind);n.Reason=reason;n.Deadline=deadline;n.Data=n.Payload=Array.Empty<byte>();if(keep)channel.ToPeerKept(to,n.Encode(),ReplyKeepSeconds);else channel.ToPeer(to,n.Encode());}
 void AbortRequest(PeerConnection from,HoldFrame f,string reason){Reply(from,f,HoldOp.Aborted,reason,0,true);}
 /// <summary>
 /// Payers are identified by reported player id, falling back to the peer id when none is reported.
 /// </summary>
 void Admit(PeerConnection from,HoldFrame f){service.Know(f.Id,RetireSeconds);var identity=World.Identity(from.Peer);var payer=identity.ReportedPlayerId==0?(false,from.Peer):(true,identity.ReportedPlayerId);
  // Limits checked: 512 held bodies across the service, this scope's live cap, 4 holds per payer
  // across the service, this scope's per-payer cap, and one hold per body.
  if(closing||!(f.Seconds>0)||!(f.Seconds<=max)||!f.Target.IsValid||service.Targets.Count>=512||operations.Count>=maxLive||service.Count(payer,from)>=4||Count(payer,from)>=perPayer||service.Targets.ContainsKey(f.Target)){AbortRequest(from,f,"Invalid request, occupied body or capacity reached");return;}
  var owner=Peers.Connection(World.Owner(f.Target));if(owner.Peer==0||service.CountOwner(owner)>=HoldDispatch.AdmissionLimit(resend)){AbortRequest(from,f,owner.Peer==0?"No connected body owner":"Owner admission capacity reached");return;}
  var frame=new HoldFrame{Id=f.Id,Target=f.Target,Session=Peers.Server,WorldUid=World.WorldUid,Player=identity.ReportedPlayerId,Requester=from.Peer,Revision=++service.Revision,Payload=f.Payload,Seconds=f.Seconds};
  var operation=new Operation{Frame=frame,Payer=from,Identity=payer,Secret=f.Receipt};
  // A consumer error or reason aborts the request; the lock-out text becomes "Ineligible".
  if(!admit.Call(service.Guard,new HoldRequest(frame,identity),null,_=>!closing&&!disposed,this,out var reason,out var error)||error!=null||reason!=null){var text=error??(reason==LockedOut?Ineligible:reason)??"Scope closed";QueueEnding(operation,text);AbortRequest(from,f,text);return;}
  // The offering window also waits out any pending authority over the body.
  operation.Until=World.Now+prepare+service.Authority.Wait(f.Target,World.Now);operation.Owner=Current(operation);
  // A new hold on a body replaces its leftover empty record.
  if(emptyRecords.Remove(f.Target,out var retired))service.Authority.Withdraw(this,retired.Item1);
  service.Dispatch.Forget(f.Target,source);operations.Add(f.Id,operation);byTarget.Add(f.Target,operation);service.Targets.Add(f.Target,this);}
 void TickServer(){
  // Empty records end after their expiry or when the body is held again. When the owner changes,
  // the old owner's authority is withdrawn and the record gets a new revision before it is tracked
  // for the new owner.
  if(emptyRecords.Count>0)foreach(var item in emptyRecords.ToArray()){if(World.Now>=item.Value.Item2||service.Targets.ContainsKey(item.Key)){service.Authority.Withdraw(this,item.Value.Item1);emptyRecords.Remove(item.Key);service.Dispatch.Forget(item.Key,source);continue;}var connection=Peers.Connection(World.Owner(item.Key));var record=item.Value;if(connection!=record.Item3){service.Authority.Withdraw(this,record.Item1);record.Item3=connection;var f=record.Item1;f.Revision=++service.Revision;emptyRecords[item.Key]=record;}service.Dispatch.Track(item.Key,connection,World.Now,resend,source,false,double.PositiveInfinity,4);}
  // Unsettled receipts resend Ended once a second to a current destination until they expire 60 s
  // after creation.
  Sweep.Departed(requests,Peers,departed);if(receipts.Count>0)foreach(var item in receipts.ToArray()){var r=item.Value;if(World.Now>=r.Expires){receipts.Remove(item.Key);continue;}if(!Peers.IsCurrent(r.Destination)||World.Now<r.Retry)continue;r.Retry=World.Now+1;Reply(r.Destination,new HoldFrame{Session=Peers.Server,WorldUid=World.WorldUid,Id=item.Key,Receipt=r.Secret},HoldOp.Ended,r.Reason,r.Deadline);}
  if(operations.Count==0)return;
  // Every phase ends at its Until, and started holds also end at their deadline.
  foreach(var operation in operations.Values.ToArray()){var f=operation.Frame;if(World.Now>=operation.Until||(operation.Phase>=Phase.Starting&&World.WorldTime>=f.Deadline))End(operation,"Deadline reached");
    else{var owner=Current(operation);if(operation.Phase>=Phase.Starting){if(owner!=operation.Owner){service.Authority.Withdraw(this,f);operation.Frame.Revision=++service.Revision;operation.RefreshAfter=0;operation.LastSent=0;operation.HasSnapshot=false;}operation.Owner=owner;service.Dispatch.Track(f.Target,owner,World.Now,resend,source,operation.HasSnapshot&&operation.Phase==Phase.Running,operation.LastSent+confirm-1.25,operation.LastSent==0||(operation.Phase==Phase.Running)?1:2);}
     else if(owner!=operation.Owner||owner.Peer==0||!Peers.IsCurrent(operation.Payer))End(operation,"Reservation no longer available");
     else if(World.Now>=operation.Next&&service.Authority.Wait(f.Target,World.Now)<=0){operation.Next=World.Now+Math.Min(.25,prepare/3);if(operation.Phase==Phase.Offering){var offer=f.Copy(HoldOp.Offer);service.Stamp(offer,owner);channel.ToPeer(owner.Peer,offer.Encode());}
      else channel.ToPeer(operation.Payer.Peer,ForPayer(operation).Encode());}}}}
 /// <summary>
 /// Sends the empty record or the Live grant to the given owner when authority allows, and confirms
 /// with authority only after the channel accepted the frame.
 /// </summary>
 internal bool Snapshot(ObjectKey key,PeerConnection to){
  if(emptyRecords.TryGetValue(key,out var empty)){var f=empty.Item1;if(service.Targets.ContainsKey(key)||Peers.Connection(World.Owner(key))!=to||!service.Authority.Allows(this,f,to,World.Now))return false;service.Stamp(f,to);f.ConfirmFor=confirm;if(!Sent(channel.ToPeer(to.Peer,f.Encode())))return false;service.Authority.Confirm(this,f,to,World.Now);return true;}
  if(!byTarget.TryGetValue(key,out var operation)||Current(operation)!=to||service.AwaitingCapacity(key)||!service.Authority.Allows(this,operation.Frame,to,World.Now))return false;var live=operation.Frame.Copy(HoldOp.Live);service.Stamp(live,to);live.ConfirmFor=confirm;if(!Sent(channel.ToPeer(to.Peer,live.Encode())))return false;operation.LastSent=World.Now;operation.DriveGrantSent=true;service.Authority.Confirm(this,live,to,World.Now);return true;}
 /// <summary>
 /// With confirm 2 this is 0.25 s; with confirm 0.8 it is 0.2 s.
 /// </summary>
 internal double ProbeInterval=>Math.Min(.25,confirm/4);
 internal ulong ScopeId=>scopeId;
 internal HoldFrame Renewal(ObjectKey key,PeerConnection owner){
  // Renewals are offered only after the owner has reported Started for the current revision.
  if(!byTarget.TryGetValue(key,out var operation)||!operation.HasSnapshot||Current(operation)!=owner||!service.Authority.Allows(this,operation.Frame,owner,World.Now))return null;var frame=operation.Frame.Copy(HoldOp.Live);service.Stamp(frame,owner);frame.ConfirmFor=confirm;return frame;}
 internal void SentRenewal(HoldFrame f,PeerConnection owner){var operation=byTarget[f.Target];operation.LastSent=World.Now;operation.DriveGrantSent=true;service.Authority.Confirm(this,f,owner,World.Now);}
 internal void SendRevocation(PeerConnection to,HoldFrame revoke){channel.ToPeer(to.Peer,revoke.Encode());}
 /// <summary>
 /// Matches a body's note against a started operation field by field: id, target, revision, start,
 /// deadline and payer.
 /// </summary>
 internal bool MatchesNote(ObjectKey target,byte[] bytes){if(!HoldNote.Read(bytes,target,scopeId,World.WorldUid,Peers.Server,World.WorldTime,out var note)||!operations.TryGetValue(note.HoldId,out var operation)||operation.Phase<Phase.Starting||!operation.Frame.Target.Equals(target)||note.Revision!=operation.Frame.Revision||note.Start!=operation.Frame.Start||note.Deadline!=operation.Frame.Deadline||note.PayerPlayerId!=operation.Frame.Player)return false;return true;}
 static bool Sent(SendResult status)=>status==SendResult.Sent||status==SendResult.Queued;
 /// <summary>
 /// At the limit the receipt expiring soonest is dropped; a receipt first resends after 1 s and
 /// lasts 60 s.
 /// </summary>
 internal void RememberReceipt(Guid id,Guid secret,PeerConnection payer,(bool,long) identity,double deadline,string reason){if(receipts.Count>=ReceiptLimit)receipts.Remove(receipts.OrderBy(pair=>pair.Value.Expires).First().Key);receipts.Add(id,new Receipt{Secret=secret,Destination=payer,Retry=World.Now+1,
  Deadline=deadline,Reason=reason,Expires=World.Now+ReceiptSeconds,Identity=identity});}
 /// <summary>
 /// Idempotent: a second call for the same hold finds nothing to remove and returns.
 /// </summary>
 void End(Operation op,string reason){var f=op.Frame;if(!operations.Remove(f.Id))return;QueueEnding(op,reason);
  // The receipt is kept only for a running hold the payer has not settled. The Empty frame gets a
  // fresh revision so owners accept it over the last grant.
  service.Authority.Withdraw(this,f);World.Remove(f.Target,f.Id,false,false);service.Targets.Remove(f.Target);service.Dispatch.Forget(f.Target,source);bool running=op.Phase==Phase.Running;byTarget.Remove(f.Target);if(running&&!op.Settled)RememberReceipt(f.Id,op.Secret,op.Payer,op.Identity,f.Deadline,reason);var empty=f.Copy(HoldOp.Empty);empty.Revision=++service.Revision;empty.Payload=empty.Data=Array.Empty<byte>();var owner=Current(op);
  // The empty record lasts max(max, confirm) seconds unless the owner acknowledges with Seen
  // first.
  emptyRecords[f.Target]=(empty,World.Now+Math.Max(max,confirm),owner);
  service.Dispatch.Track(f.Target,owner,World.Now,resend,source,false,double.PositiveInfinity,1);
  Reply(op.Payer,ForPayer(op),running?HoldOp.Ended:HoldOp.Aborted,reason,f.Deadline,true);}
 /// <summary>
 /// Flags whether the hold reached Starting, whether a Live grant was sent and whether it ran.
 /// </summary>
 void QueueEnding(Operation op,string reason){service.QueueEnding(this,new HoldEnding(op.Frame,reason,op.Phase>=Phase.Starting,op.DriveGrantSent,op.Phase==Phase.Running));}
}
