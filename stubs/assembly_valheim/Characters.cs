// Plain stand-in for the host game's characters, which cannot be had here: characters, humanoids
// and players, their motion, attacks and camera, skills and the creature AI.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    /// <summary>Layers that count as solid ground for characters.</summary>
    public static int s_groundRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    private static readonly int s_cutsceneTag = Animator.StringToHash("cutscene");

    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public BaseAI m_baseAI;
    public GameObject m_visual;
    public Transform m_head;
    public Transform m_eye;

    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public float m_acceleration = 20f;
    public float m_turnSpeed = 300f;
    public float m_jumpForce = 8f;
    public float m_swimDepth = 1.4f;
    public float m_slideAngle = 50f;
    public bool m_groundTilt;

    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_running;
    public Vector3 m_currentVel;
    public float m_currentTurnVel;
    public float m_currentTurnVelChange;
    public Vector3 m_lastPos;
    public Vector3 m_pushForce;

    public bool m_groundContact;
    public Vector3 m_groundContactNormal = Vector3.up;
    public Vector3 m_groundContactPoint;
    public Collider m_lowestContactCollider;
    public Collider m_lastGroundCollider;
    public Rigidbody m_lastGroundBody;
    public Rigidbody m_lastAttachBody;
    public Vector3 m_lastGroundNormal = Vector3.up;
    public float m_lastGroundTouch = 1000f;
    public float m_maxAirAltitude = -10000f;
    public float m_lastFallHeight;
    public float m_swimTimer = 1000f;
    public float m_liquidLevel = -10000f;
    public float m_waterLevel = -10000f;

    public bool m_flying;
    public bool m_dead;
    public bool m_teleporting;
    public bool m_debugFly;
    public bool m_attached;
    public bool m_riding;
    public bool m_sitting;
    public bool m_encumbered;
    public bool m_inBed;
    public bool m_intro;
    public bool m_crouching;
    public bool m_inAttack;
    public bool m_drawingBow;
    public bool m_blocking;
    public float m_blockTimer;
    public bool m_inDodge;
    public bool m_staggering;

    private readonly ContactPoint[] m_contactBuffer = new ContactPoint[16];

    /// <summary>Finds the parts this character uses when they were added after it.</summary>
    protected void BindParts()
    {
        if (!m_body) m_body = GetComponent<Rigidbody>();
        if (!m_collider) m_collider = GetComponent<CapsuleCollider>();
        if (!m_nview) m_nview = GetComponent<ZNetView>();
        if (!m_zanim) m_zanim = GetComponent<ZSyncAnimation>();
        if (!m_animator) m_animator = GetComponentInChildren<Animator>();
        if (!m_baseAI) m_baseAI = GetComponent<BaseAI>();
    }

    /// <summary>No view means a plain local object, which this machine owns.</summary>
    private bool OwnedHere() => !m_nview || m_nview.IsOwner();

    public bool IsOwner() => OwnedHere();

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        BindParts();
        if (!OwnedHere())
            return;
        UpdateGroundContact(dt);
        UpdateMotion(dt);
        if (m_blocking) m_blockTimer += dt;
        m_lastPos = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion(float dt)
    {
        if (m_collider)
        {
            // The friction material is put back every tick before the branch runs.
            m_collider.material.staticFriction = 0.6f;
            m_collider.material.dynamicFriction = 0.6f;
            m_collider.material.frictionCombine = PhysicsMaterialCombine.Average;
        }
        if (IsDead() || IsAttached())
            return;
        if (InLiquidSwimDepth())
            m_swimTimer = 0f;
        else
            m_swimTimer += dt;
        if (m_swimTimer < 0.5f)
            UpdateSwimming(dt);
        else
            UpdateWalking(dt);
        UpdateSinkingPlatform(dt);
        UpdateEyeRotation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        if (!m_body) return;
        float speed = (m_running ? m_runSpeed : m_crouching ? m_walkSpeed : m_speed) * GetSpeedFactor();
        Vector3 move = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (move.sqrMagnitude > 1f) move = move.normalized;
        Vector3 target = move * speed;
        // Too steep: the character cannot walk up the slope.
        if (IsOnGround() && Vector3.Angle(m_lastGroundNormal, Vector3.up) > GetSlideAngle())
            target = Vector3.zero;
        ApplyGroundForce(ref target, move * speed);
        float accel = IsOnGround() ? m_acceleration : m_acceleration * 0.2f;
        m_currentVel = Vector3.MoveTowards(m_currentVel, target, accel * dt);
        Vector3 vel = m_body.linearVelocity;
        m_body.linearVelocity = new Vector3(m_currentVel.x, vel.y, m_currentVel.z) + m_pushForce;
        m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, 10f * dt);
        if (move.sqrMagnitude > 0.0001f)
            m_lookDir = move.normalized;
        UpdateRotation(m_turnSpeed, dt, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSwimming(float dt)
    {
        if (!m_body) return;
        Vector3 move = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (move.sqrMagnitude > 1f) move = move.normalized;
        m_currentVel = Vector3.MoveTowards(m_currentVel, move * m_swimSpeed, m_acceleration * 0.5f * dt);
        Vector3 vel = m_body.linearVelocity;
        // Float towards swim depth.
        float depth = m_liquidLevel - transform.position.y;
        float lift = Mathf.Clamp(depth - m_swimDepth, -1f, 1f) * 2f;
        m_body.linearVelocity = new Vector3(m_currentVel.x, Mathf.MoveTowards(vel.y, lift, 10f * dt), m_currentVel.z) + m_pushForce;
        m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, 10f * dt);
        if (move.sqrMagnitude > 0.0001f)
            m_lookDir = move.normalized;
        UpdateRotation(m_turnSpeed * 0.5f, dt, true);
    }

    /// <summary>Follows a ground body that sinks under the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSinkingPlatform(float dt)
    {
        if (!m_body || !m_lastGroundBody || !IsOnGround())
            return;
        float sink = m_lastGroundBody.linearVelocity.y;
        Vector3 vel = m_body.linearVelocity;
        if (sink < 0f && vel.y > sink)
            m_body.linearVelocity = new Vector3(vel.x, sink, vel.z);
    }

    /// <summary>Adds the velocity of the ground body under the feet to the walking target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyGroundForce(ref Vector3 vel, Vector3 targetVel)
    {
        if (m_lastGroundBody && IsOnGround())
        {
            Vector3 ground = m_lastGroundBody.GetPointVelocity(transform.position);
            vel += new Vector3(ground.x, 0f, ground.z);
        }
    }

    /// <summary>Takes the contact gathered since the last tick as ground, and judges a landing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundContact(float dt)
    {
        float y = transform.position.y;
        if (!m_groundContact)
        {
            m_lastGroundTouch += dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
            return;
        }
        m_lastFallHeight = Mathf.Max(0f, m_maxAirAltitude - y);
        m_maxAirAltitude = y;
        m_lastGroundTouch = 0f;
        m_lastGroundNormal = m_groundContactNormal;
        m_lastGroundCollider = m_lowestContactCollider;
        m_lastGroundBody = m_lowestContactCollider ? m_lowestContactCollider.attachedRigidbody : null;
        m_groundContact = false;
        m_lowestContactCollider = null;
    }

    /// <summary>A contact is ground when |normal.y| &gt; 0.1, less than the radius above the feet and below the centre.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionStay(Collision collision)
    {
        BindParts();
        if (!m_collider || !OwnedHere())
            return;
        Vector3 feet = transform.position;
        float centre = transform.TransformPoint(m_collider.center).y;
        float radius = m_collider.radius;
        int n = collision.GetContacts(m_contactBuffer);
        for (int i = 0; i < n; i++)
        {
            ContactPoint c = m_contactBuffer[i];
            if (Mathf.Abs(c.normal.y) <= 0.1f) continue;
            float above = c.point.y - feet.y;
            if (above >= radius || c.point.y >= centre) continue;
            if (!m_groundContact || c.point.y < m_groundContactPoint.y)
            {
                m_groundContact = true;
                m_groundContactNormal = c.normal;
                m_groundContactPoint = c.point;
                m_lowestContactCollider = collision.collider;
            }
        }
    }

    /// <summary>Multiplier on the walking speed; players take theirs from their jog and run factors.</summary>
    protected virtual float GetSpeedFactor() => 1f;

    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;

    public bool IsOnGround() => m_lastGroundTouch < 0.2f;

    public bool InWater() => m_waterLevel > transform.position.y;

    public bool InLiquid() => m_liquidLevel > transform.position.y;

    public float InLiquidDepth() => Mathf.Max(0f, m_liquidLevel - transform.position.y);

    public bool InLiquidSwimDepth() => InLiquidDepth() > m_swimDepth;

    public bool IsSwimming() => m_swimTimer < 0.5f;

    public bool IsFlying() => m_flying;

    public Vector3 GetCenterPoint() => m_collider ? transform.TransformPoint(m_collider.center) : transform.position;

    public Vector3 GetEyePoint()
    {
        if (m_eye) return m_eye.position;
        if (!m_collider) return transform.position + Vector3.up * 1.6f;
        return GetCenterPoint() + transform.up * Mathf.Max(0f, m_collider.height * 0.5f - m_collider.radius);
    }

    public Vector3 GetHeadPoint() => m_head ? m_head.position : GetEyePoint();

    public GameObject GetVisual() => m_visual;

    public CapsuleCollider GetCollider() => m_collider;

    public BaseAI GetBaseAI() => m_baseAI;

    public Collider GetLastGroundCollider() => m_lastGroundCollider;

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public float GetSlideAngle() => m_slideAngle;

    public bool IsDead() => m_dead;

    public virtual bool IsTeleporting() => m_teleporting;

    public bool IsDebugFlying() => m_debugFly;

    public virtual bool IsAttached() => m_attached;

    public bool IsRiding() => m_riding;

    public bool IsSitting() => m_sitting;

    public virtual bool IsEncumbered() => m_encumbered;

    /// <summary>True while the animator's current state is tagged "cutscene".</summary>
    public virtual bool InCutscene() => m_animator && m_animator.GetCurrentAnimatorStateInfo(0).tagHash == s_cutsceneTag;

    public bool InBed() => m_inBed;

    public bool InIntro() => m_intro;

    public virtual bool IsCrouching() => m_crouching;

    public bool InAttack() => m_inAttack;

    public bool IsDrawingBow() => m_drawingBow;

    public bool IsBlocking() => m_blocking;

    public bool InDodge() => m_inDodge;

    public bool IsStaggering() => m_staggering;

    public virtual bool AlwaysRotateCamera() => m_blocking || m_inAttack || m_drawingBow;

    /// <summary>Turns towards the look direction; returns the angle still left to turn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float UpdateRotation(float turnSpeed, float dt, bool smooth)
    {
        Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (look.sqrMagnitude < 0.0001f) return 0f;
        Quaternion target = Quaternion.LookRotation(look.normalized);
        float wanted = turnSpeed;
        if (smooth)
        {
            m_currentTurnVelChange = Mathf.Clamp(wanted - m_currentTurnVel, -turnSpeed * 4f * dt, turnSpeed * 4f * dt);
            m_currentTurnVel += m_currentTurnVelChange;
        }
        else
        {
            m_currentTurnVelChange = wanted - m_currentTurnVel;
            m_currentTurnVel = wanted;
        }
        transform.rotation = Quaternion.RotateTowards(transform.rotation, target, m_currentTurnVel * dt);
        return Quaternion.Angle(transform.rotation, target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEyeRotation()
    {
        if (m_eye && m_lookDir.sqrMagnitude > 0.0001f)
            m_eye.rotation = Quaternion.LookRotation(m_lookDir.normalized);
    }

    /// <summary>Leans the visual to the ground normal, when the character tilts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundTilt(float dt)
    {
        if (!m_visual || !m_groundTilt)
            return;
        Quaternion tilt = IsOnGround() ? Quaternion.FromToRotation(Vector3.up, m_lastGroundNormal) : Quaternion.identity;
        m_visual.transform.rotation = Quaternion.Slerp(m_visual.transform.rotation, tilt * transform.rotation, Mathf.Clamp01(dt * 10f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force)
    {
        BindParts();
        if (!m_body || IsDead() || (!force && (!IsOnGround() || InAttack() || IsEncumbered())))
            return;
        Vector3 vel = m_body.linearVelocity;
        m_body.linearVelocity = new Vector3(vel.x, m_jumpForce, vel.z);
        m_lastGroundTouch = 1f;
    }

    /// <summary>Takes a knockback impulse; it fades out in the walking and swimming branches.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce == 0f || dir.sqrMagnitude < 0.0001f)
            return;
        Vector3 push = new Vector3(dir.x, 0f, dir.z).normalized * pushForce;
        if (push.sqrMagnitude > m_pushForce.sqrMagnitude)
            m_pushForce = push;
    }
}

public partial class Humanoid : Character
{
    public Attack m_unarmedAttack = new Attack();
    public Attack m_currentAttack;
    public Attack m_previousAttack;
    public float m_lastAttackTime = -1000f;
    public CharacterAnimEvent m_animEvent;
    public VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_lastUsedItem;
    public GameObject m_lastUseTarget;

    /// <summary>Starts a swing of the right-hand weapon from a clone of the attack; the clone is what the swing reads.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        BindParts();
        if (InAttack() || IsDead() || m_unarmedAttack == null)
            return false;
        // This stub always clones the unarmed attack and ignores secondaryAttack and target,
        // unlike the game, which takes the primary or secondary attack of the weapon currently
        // held.
        Attack attack = m_unarmedAttack.Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, m_rightItem, m_previousAttack, Time.time - m_lastAttackTime, 0f))
            return false;
        m_currentAttack = attack;
        m_previousAttack = attack;
        m_lastAttackTime = Time.time;
        m_inAttack = true;
        return true;
    }

    /// <summary>Ends the current swing.</summary>
    public void StopAttack()
    {
        m_currentAttack = null;
        m_inAttack = false;
    }

    /// <summary>Blocks a hit from the front; within 0.25 s of raising the guard it is a timed parry.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking())
            return false;
        if (attacker)
        {
            Vector3 to = attacker.transform.position - transform.position;
            if (Vector3.Dot(transform.forward, new Vector3(to.x, 0f, to.z)) < 0f)
                return false;
        }
        bool parry = m_blockTimer < 0.25f;
        if (parry && attacker)
            attacker.m_staggering = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryUseItemOnInteractable(ItemDrop.ItemData item, GameObject target, bool fromInventoryGui)
    {
        m_lastUsedItem = item;
        m_lastUseTarget = target;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        GameObject hover = this is Player p ? p.GetHoverObject() : null;
        if (hover && hover.GetComponentInParent<Interactable>() != null)
        {
            TryUseItemOnInteractable(item, hover, fromInventoryGui);
            return;
        }
        m_lastUsedItem = item;
        m_lastUseTarget = null;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public long m_playerID;
    public bool m_sleeping;
    public bool m_crouchToggled;
    public bool m_autoRun;
    public float m_jogSpeedFactor = 1f;
    public float m_runSpeedFactor = 1f;
    public GameObject m_hovering;
    public GameObject m_lastInteract;
    public IDoodadController m_doodadController;
    public Transform m_attachPoint;
    public Transform m_attachCamera;
    public GameObject m_attachColliderRoot;
    public Vector3 m_detachOffset;
    public string m_attachAnimation = "";
    public bool m_attachedToShip;
    public bool m_placementInput;
    public int m_placementUpdates;

    private static readonly int s_crouching = ZSyncAnimation.GetHash("crouching");

    private void OnEnable()
    {
        if (!s_players.Contains(this)) s_players.Add(this);
    }

    private void OnDisable() => s_players.Remove(this);

    /// <summary>The player's part of a frame: the crouch pose and the visual's ground tilt.</summary>
    private void Update()
    {
        UpdateCrouch(Time.deltaTime);
        UpdateGroundTilt(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    /// <summary>Makes this the player this machine controls.</summary>
    public void SetLocalPlayer() => m_localPlayer = this;

    public static List<Player> GetAllPlayers() => s_players;

    public long GetPlayerID() => m_playerID;

    public void SetPlayerID(long id) => m_playerID = id;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        m_dead = true;
        m_moveDir = Vector3.zero;
        StopAttack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
            return false;
        BindParts();
        // This stub moves the player at once and never sets m_teleporting, unlike the game, which
        // only stores the teleport target and moves the player later, over the course of the
        // teleport.
        transform.SetPositionAndRotation(pos, rot);
        if (m_body) m_body.linearVelocity = Vector3.zero;
        m_currentVel = Vector3.zero;
        m_maxAirAltitude = pos.y;
        m_lastPos = pos;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        if (m_attached)
            return;
        BindParts();
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachColliderRoot = colliderRoot;
        m_inBed = isBed;
        m_attachedToShip = onShip;
        m_attachAnimation = attachAnimation;
        m_detachOffset = detachOffset;
        m_attachCamera = cameraPos;
        m_lastAttachBody = attachPoint ? attachPoint.GetComponentInParent<Rigidbody>() : null;
        if (m_body) m_body.linearVelocity = Vector3.zero;
        if (attachPoint) transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep) => m_sleeping = sleep;

    public bool IsSleeping() => m_sleeping;

    public IDoodadController GetDoodadController() => m_doodadController;

    public override bool AlwaysRotateCamera() => base.AlwaysRotateCamera() || m_attached;

    /// <summary>Takes one frame of the player's input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead() || IsAttached())
        {
            m_moveDir = Vector3.zero;
            return;
        }
        if (autoRun) m_autoRun = !m_autoRun;
        if (movedir.sqrMagnitude > 0.0001f) m_autoRun = m_autoRun && !(movedir.z < 0f);
        m_moveDir = m_autoRun && movedir.sqrMagnitude < 0.0001f ? transform.forward : movedir;
        m_running = run;
        bool blocking = block || blockHold;
        if (blocking && !m_blocking) m_blockTimer = 0f;
        m_blocking = blocking;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (jump) Jump(false);
        if (dodge && IsOnGround() && !InAttack()) m_inDodge = true;
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack);
    }

    protected override float GetSpeedFactor() => m_running ? GetRunSpeedFactor() : GetJogSpeedFactor();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor() => m_jogSpeedFactor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => m_runSpeedFactor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrouch(float dt)
    {
        if (m_crouchToggled && (IsSwimming() || InAttack() || !IsOnGround()))
            m_crouchToggled = m_crouchToggled && IsOnGround();
        m_crouching = m_crouchToggled;
        if (m_zanim) m_zanim.SetBool(s_crouching, m_crouchToggled);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsCrouching() => m_crouching;

    public override bool IsEncumbered() => m_encumbered;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || IsDead() || InAttack())
            return;
        Interactable target = go.GetComponentInParent<Interactable>();
        if (target == null)
            return;
        m_lastInteract = go;
        target.Interact(this, hold, alt);
    }

    /// <summary>Keeps the build marker up to date; takes build input only when asked to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        m_placementUpdates++;
        m_placementInput = takeInput;
    }

    public GameObject GetHoverObject() => m_hovering;
}

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    public bool m_sleeping;
    public float m_lastFindPathTime = -1000f;
    public float m_jumpTimer;
    public float m_jumpInterval;
    public List<Vector3> m_path = new List<Vector3>();
    public float m_moveSpeedFraction = 1f;

    private void FixedUpdate() => UpdateAI(Time.fixedDeltaTime);

    /// <summary>Owner maintenance of one tick; false when this machine does not run the creature.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        if (!m_character) m_character = GetComponent<Character>();
        ZNetView nview = GetComponent<ZNetView>();
        if (nview && !nview.IsOwner())
            return false;
        if (!m_character || m_character.IsDead())
            return false;
        if (m_jumpInterval > 0f)
        {
            m_jumpTimer += dt;
            if (m_jumpTimer > m_jumpInterval)
            {
                m_jumpTimer = 0f;
                m_character.Jump(false);
            }
        }
        return !IsSleeping();
    }

    public bool IsSleeping() => m_sleeping;

    /// <summary>Walks along the path, dropping points as they are reached.</summary>
    public bool MoveAlongPath(float reach)
    {
        if (!m_character) m_character = GetComponent<Character>();
        while (m_path.Count > 0)
        {
            Vector3 to = m_path[0] - transform.position;
            to.y = 0f;
            if (to.magnitude > reach)
            {
                m_character.m_moveDir = to.normalized * m_moveSpeedFraction;
                return false;
            }
            m_path.RemoveAt(0);
        }
        m_character.m_moveDir = Vector3.zero;
        return true;
    }
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
            return false;
        if (m_path.Count > 0)
            MoveAlongPath(0.5f);
        else if (m_targetCreature && m_character)
        {
            Vector3 to = m_targetCreature.transform.position - transform.position;
            to.y = 0f;
            m_character.m_moveDir = to.magnitude > 1.5f ? to.normalized : Vector3.zero;
        }
        return true;
    }
}

public interface IDestructible
{
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Skills : MonoBehaviour
{
    /// <summary>
    /// This stub's SkillType holds only None, unlike the game's enum, which lists each skill.
    /// </summary>
    public enum SkillType { None }
}

public class Ragdoll : MonoBehaviour
{
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical }

    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackRange = 1.5f;

    public Humanoid m_character;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public CharacterAnimEvent m_animEvent;
    public VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_weapon;
    public float m_attackDrawPercentage;
    public float m_time;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Takes the swing's owner and gear; the clone it is called on is the swing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        // This stub only stores its arguments and fails only when the character is missing, unlike
        // the game's Attack.Start, which also checks such things as stamina and ammunition and
        // starts the attack animation.
        if (!character)
            return false;
        m_character = character;
        m_body = body;
        m_zanim = zanim;
        m_animEvent = animEvent;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        m_time = 0f;
        return true;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera m_instance;

    public float m_raycastWidth = 0.35f;

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>The camera pivot relative to the player: the eye, or the attach camera point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCameraBaseOffset(Player player)
    {
        if (player.m_attached && player.m_attachCamera)
            return player.m_attachCamera.position - player.transform.position;
        return player.GetEyePoint() - player.transform.position;
    }

    /// <summary>Pulls the camera end in to the first solid thing between the pivot and it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollideRay2(Vector3 eyePos, Vector3 offsetedEyePos, ref Vector3 end)
    {
        Vector3 dir = end - offsetedEyePos;
        float length = dir.magnitude;
        if (length < 0.0001f)
            return;
        RaycastHit[] hits = Physics.RaycastAll(offsetedEyePos, dir / length, length, Character.s_groundRayMask, QueryTriggerInteraction.Ignore);
        float nearest = length;
        foreach (RaycastHit h in hits)
            if (h.distance < nearest) nearest = h.distance;
        if (nearest < length)
            end = offsetedEyePos + dir / length * Mathf.Max(0f, nearest - m_raycastWidth);
    }
}

/// <summary>Relays animation events of a character's model.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
}

/// <summary>The equipment shown on a character's model.</summary>
public class VisEquipment : MonoBehaviour
{
}
