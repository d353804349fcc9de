using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace SCP1507
{
    // SCP-1507: a small flocking bird. It idles with its pack, and once a player is
    // spotted the whole pack turns on them, chasing and pecking.
    //
    // The model hierarchy is:
    //     (this object)
    //      └─ Pivot         ← bobbed up and down by Animate()
    //          └─ Body      ← pitched and swayed by Animate()
    public class AI1507 : MonoBehaviour
    {
        /// <summary>
        /// Move covers idle, investigating and attacking; the pack's mode picks between them.
        /// </summary>
        public enum State { Spawn, Move, Stun, Despawn }

        public Transform pivot;
        public Transform body;
        public MeshRenderer bodyRenderer;
        public GameObject glasses;
        public AudioSource voice;
        public Sound soundHurt;
        public Sound soundDeath;
        public Sound soundPeck;

        // Rotation
        private readonly SpringQuaternion rotationSpring = new SpringQuaternion
        {
            damping = 0.5f,
            speed = 14f,
        };
        private Quaternion rotationTarget = Quaternion.identity;

        //
        // Enemy controller
        //
        private Enemy enemy;
        private PhotonView photonView;
        private EnemyHealth health;
        private Pack pack;

        private bool impulse = true;
        public State state = State.Spawn;
        private bool alert;
        private float timer;

        private float peckCooldown;
        private float sightTimer;
        private float honkTimer;
        private float side = 1f;
        private int look;

        private const float PeckReach = 1.0f;

        //
        // Climbing
        //
        private float jumpCooldown;
        private float airborne;
        private float coverCheck;
        private bool targetOffMesh;
        private float sidestep;
        private float stuckFor;

        public bool Active
        {
            get
            {
                return
                    this &&
                    enemy &&
                    enemy.EnemyParent &&
                    enemy.EnemyParent.Spawned &&
                    state != State.Despawn;
            }
        }

        /// <summary>
        /// The rigidbody's horizontal position at this transform's height.
        /// </summary>
        public Vector3 Feet =>
            enemy && enemy.Rigidbody ?
                new Vector3(enemy.Rigidbody.transform.position.x, transform.position.y, enemy.Rigidbody.transform.position.z) :
                transform.position;

        /// <summary>
        /// The pivot's rest point, so the bob doesn't shift it.
        /// </summary>
        public Vector3 RealFeet => pivot && pivot.parent ? pivot.parent.TransformPoint(pivotHome) : Feet;

        //
        // Walking
        //
        private Vector3 pivotHome;

        private Vector3 lastPos;
        private float speedSmoothed;
        private float walkPhase;
        private float peckT;
        private float grazeT;
        private float shake;

        //
        // Idle hops
        //
        private float idleHopT;
        private float idleHopWait;

        //
        // Low ceilings
        //
        // Last vertical position of the rigidbody, for the landing lean.
        private float lastY;

        // How far the body is currently bowed to fit (degrees), eased over time.
        private float duck;
        /// <summary>
        /// 99 means nothing overhead.
        /// </summary>
        private float ceilingAt = 99f;
        private float ceilingTimer;
        private static readonly RaycastHit[] ceilingHits = new RaycastHit[8];

        // Probe columns along the body so a low beam over the tail still counts.
        private static readonly float[] CeilingProbes = { 0f, 0.15f, 0.3f };

        private const float PeckTime = 0.2f;
        private const float GrazeTime = 1.1f;

        private static readonly RaycastHit[] hits = new RaycastHit[16];

        // Size and side of the current hop.
        private float hopSize = 1f;
        private float hopSide = 1f;
        private float grazeWait = 3f;

        private void Awake()
        {
            // Get the components
            enemy = GetComponent<Enemy>();
            photonView = GetComponent<PhotonView>();
            health = GetComponent<EnemyHealth>();

            // On spawn event
            EnemyStateSpawn eventSpawn = GetComponent<EnemyStateSpawn>();
            if (eventSpawn)
            {
                eventSpawn.OnSpawn.AddListener(OnSpawn);
            }

            // On investigate event — the whole pack turns towards the noise
            EnemyStateInvestigate eventInvestigate = GetComponent<EnemyStateInvestigate>();
            if (eventInvestigate)
            {
                eventInvestigate.onInvestigateTriggered.AddListener(() =>
                {
                    if (SemiFunc.IsMasterClientOrSingleplayer() && pack != null)
                    {
                        pack.Hear(eventInvestigate.onInvestigateTriggeredPosition);
                    }
                });
            }

            // On damage event
            if (health)
            {
                health.onDeath.AddListener(OnDeath);
                health.onHurt.AddListener(OnHurt);
            }

            // Flocking
            pack = Pack.Join(this);

            // Stagger sensing so the whole squad doesn't scan on the same frame.
            sightTimer = Random.value * 0.3f;
            walkPhase = Random.value;
            idleHopWait = Random.Range(2f, 8f);

            if (pivot)
            {
                pivotHome = pivot.localPosition;
            }
        }

        private void OnEnable()
        {
            // Asset-bundle prefab doesn't self-register its RPCs; do it here.
            if (photonView)
            {
                photonView.RefreshRpcMonoBehaviourCache();
            }

            if (pivot)
            {
                pivot.gameObject.SetActive(true);
            }
        }

        private void Update()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                HostLogic();
            }

            Animate();
        }

        private void HostLogic()
        {
            //
            // Stun check
            //
            if (enemy.IsStunned())
            {
                // Stun is checked before despawn. Set() ignores a repeat of the current state, so
                // this is safe to call each frame.
                Set(State.Stun);
            }

            // Set stunned state + despawn event
            else if (enemy.CurrentState == EnemyState.Despawn)
            {
                Set(State.Despawn);
            }

            pack.Tick();

            // NavMeshAgent
            EnemyNavMeshAgent agent = enemy.NavMeshAgent;

            // Position
            Vector3 feet = Feet;

            //
            // Alert state
            //
            bool attack = pack.mode == Pack.Mode.Attack && Pack.Alive(pack.Target);
            // Alert is sent only on change. Clients rely on it for chase hops and for suppressing
            // grazing.
            if (attack != alert)
            {
                alert = attack;
                SendAlert();
            }

            switch (state)
            {
                //
                // Spawn state
                //
                case State.Spawn:
                {
                    if (Impulse())
                    {
                        timer = 1f;
                    }

                    timer -= Time.deltaTime;
                    if (timer <= 0f)
                    {
                        Set(State.Move);
                    }

                    break;
                }
                //
                // Stun state
                //
                case State.Stun:
                {
                    if (Impulse())
                    {
                        StopMoving();
                    }

                    // Exit
                    if (!enemy.IsStunned())
                    {
                        Set(State.Move);
                    }

                    break;
                }
                //
                // Despawn state
                //
                case State.Despawn:
                {
                    if (Impulse())
                    {
                        StopMoving();

                        // Despawn the enemy
                        enemy.EnemyParent.Despawn();
                    }

                    break;
                }
                //
                // Move state
                //
                case State.Move:
                {
                    Look();

                    // Attacking: run at whoever we're fighting. Up close each bird
                    // takes its own slot around them; from afar it heads straight
                    // there, or to where they were last seen.
                    if (attack)
                    {
                        PlayerAvatar target = pack.Target;
                        Vector3 p = target.transform.position;
                        bool sighted = pack.Sighted;
                        // When the pack has sight of the target, chase their live position;
                        // otherwise go to where they were last seen.
                        Vector3 go = sighted ? p : pack.LastSeenAt;
                        // Beyond 3 m across the ground, head straight for the goal. Closer in,
                        // take this bird's slot offset around it.
                        Vector3 d = Flat(feet, go) > 3f ? go : go + pack.Slot(this, 0.32f, 0.55f);
                        float speed = Plugin.ChaseSpeed.Value;

                        // override = speed, acceleration, followTime.
                        agent.OverrideAgent(speed, 25f, 0.2f);
                        enemy.Rigidbody.OverrideFollowPosition(0.2f, speed * 1.6f, -1f);

                        agent.SetDestination(d);

                        // If they're up on something, go up with them.
                        if (sighted)
                        {
                            // While Perched() drives the body, Squeeze() is skipped. TryJumpUp()
                            // returns early as long as airborne > 0.
                            if (!Perched(target, speed))
                            {
                                Squeeze(target, speed);
                            }
                            TryJumpUp(target);
                        }

                        // Peck range is measured from the model's feet, not the rigidbody.
                        Vector3 real = RealFeet;
                        float dy = p.y - real.y;
                        peckCooldown -= Time.deltaTime;
                        // Pecks need the target within 1 m across the ground and between 0.8 m
                        // below and 0.9 m above the feet, with a clear line from beak to chest
                        // height.
                        if (
                            peckCooldown <= 0f &&
                            Flat(real, p) < PeckReach &&
                            dy > -0.8f &&
                            dy < 0.9f &&
                            !Blocked(real + Vector3.up * 0.5f, p + Vector3.up * 0.6f, target)
                        )
                        {
                            Peck(target);
                        }
                    }
                    else
                    {
                        // Idle or investigating: walk to our slot around the pack's destination.
                        bool investigating = pack.mode == Pack.Mode.Investigate;
                        Vector3 go = pack.Destination + pack.Slot(this, Plugin.Spacing.Value, Plugin.Spacing.Value * 0.4f);
                        float speed = Plugin.WalkSpeed.Value * (investigating ? 1.6f : 1f);

                        // Too far away? Hurry back so the squad keeps up with each other.
                        if (Flat(feet, pack.Centre) > 10f)
                        {
                            // This stacks with the investigate boost: 1.6 × 1.8 = 2.88 times walk
                            // speed.
                            speed *= 1.8f;
                        }

                        // Within a pack slot we stop: being inside the formation is all
                        // the pack asks for. The band tracks the slot spacing so the
                        // outer ring doesn't keep pathing forever.
                        if (pack.mode == Pack.Mode.Idle && Flat(feet, go) < 0.5f + Plugin.Spacing.Value * 0.5f)
                        {
                            if (agent.HasPath())
                            {
                                agent.ResetPath();
                            }
                        }
                        else
                        {
                            agent.OverrideAgent(speed, 10f, 0.2f);

                            agent.SetDestination(go);
                        }

                        if ((honkTimer -= Time.deltaTime) <= 0f)
                        {
                            honkTimer = Random.Range(4f, 10f);

                            if (pack.MayHonk(8f, 20f))
                            {
                                Honk(0.55f);
                            }
                        }
                    }

                    break;
                }
            }

            //
            // Rotation
            //
            RotationLogic(attack);
        }

        private void Look()
        {
            sightTimer -= Time.deltaTime;
            if (sightTimer > 0f)
            {
                return;
            }

            // Scan a few times a second rather than every frame.
            sightTimer = 0.3f;

            Vector3 eyes = Feet + Vector3.up * Plugin.Height.Value * 0.9f;
            float sight = Plugin.SightRange.Value;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (!Pack.Noticeable(player))
                {
                    continue;
                }

                // Beyond a couple of metres only what lies in front can be seen.
                // Sound alerts the pack separately.
                Vector3 to = player.transform.position - Feet;
                float distance = to.magnitude;
                to.y = 0f;
                if (
                    distance > sight ||
                    distance > 2.5f && Vector3.Angle(transform.forward, to) > 75f ||

                    // Two samples, head and waist; either one in view is enough.
                    Blocked(eyes, player.transform.position + Vector3.up * 1.2f, player) &&
                    Blocked(eyes, player.transform.position + Vector3.up * 0.4f, player)
                )
                {
                    continue;
                }

                // One bird spotting a player alerts the whole pack.
                if (pack.Spot(player))
                {
                    Honk(1f);
                }
                // Once the current target is seen, stop scanning. Otherwise keep looking, since
                // several players can be spotted in one pass.
                if (player == pack.Target)
                {
                    return;
                }
            }
        }

        // Cached jump height of the player, in metres.
        private static float playerJump = -1f;

        private static float PlayerJumpHeight()
        {
            if (playerJump > 0f)
            {
                return playerJump;
            }

            PlayerController pc = PlayerController.instance;
            if (!pc || !pc.rb)
            {
                // This fallback is not cached, so the real value is computed on a later call once
                // the local controller exists.
                return 1.1f;
            }

            // Impulse J gives delta_v = J/m, so the peak height is
            //   h = delta_v^2 / (2 g_eff),  g_eff = -gravity.y + CustomGravity/m
            float m = Mathf.Max(0.01f, pc.rb.mass);
            float dv = pc.JumpForce / m;
            float g = -Physics.gravity.y + pc.CustomGravity / m;
            // Example: a 5 m/s jump impulse under 9.81 m/s² gives 25 / 19.62 = 1.27 m. The result
            // is clamped to 0.4 to 3 m and cached in a static, so it is shared by every bird for
            // the rest of the session.
            playerJump = Mathf.Clamp(dv * dv / (2f * g), 0.4f, 3f);
            Plugin.Log.LogInfo(
                $"Player jump height {playerJump:0.00} m; SCP-1507 can jump {playerJump * Plugin.JumpScale.Value:0.00} m."
            );
            return playerJump;
        }

        private float Gravity()
        {
            // Physics.gravity plus the rigidbody's custom gravity divided by our mass.
            EnemyRigidbody er = enemy.Rigidbody;
            // Custom gravity counts only when it is positive.
            return -Physics.gravity.y + (er.customGravity > 0f ? er.customGravity / Mathf.Max(0.01f, er.rb.mass) : 0f);
        }

        /// <summary>
        /// Jumps up onto whatever the target is standing on, if it's within our jump
        /// height, close enough, and the way up and across is clear.
        /// </summary>
        private void TryJumpUp(PlayerAvatar target)
        {
            // The cooldown only counts down while TryJumpUp is being called, which happens only
            // when the pack has sight of the target during an attack.
            if ((jumpCooldown -= Time.deltaTime) > 0f || Plugin.JumpScale.Value <= 0f)
            {
                return;
            }

            EnemyRigidbody er = enemy.Rigidbody;

            // Only from the ground, and never while jumping already or being held.
            if (
                airborne > 0f ||
                !enemy.HasGrounded || !enemy.Grounded.grounded ||
                er.grabbed ||
                enemy.IsStunned() ||
                enemy.HasJump && enemy.Jump.jumping
            )
            {
                return;
            }

            Vector3 feet = RealFeet;
            Vector3 player = target.transform.position;

            float rise = player.y - feet.y;
            float dist = Flat(feet, player);

            float max = PlayerJumpHeight() * Plugin.JumpScale.Value;
            // Jump only for rises of 0.35 m up to our jump height, and only within 3 m across the
            // ground.
            if (rise < 0.35f || rise > max || dist > 3f)
            {
                return;
            }

            // Land a little short of the player.
            Vector3 dir = player - feet;
            dir.y = 0f;
            // Aim 0.4 m short of the player, but only when we're more than 0.45 m out.
            Vector3 over = dist > 0.45f ? player - dir.normalized * 0.4f : player;
            float rest = Plugin.Height.Value;

            Vector3 origin = feet + Vector3.up * rest;

            // Two straight probes stand in for the arc: straight up, then across.
            if (Blocked(origin, origin + Vector3.up * (rise + 0.3f), target))
            {
                jumpCooldown = 0.5f;
                return;
            }
            if (Blocked(origin + Vector3.up * (rise + 0.3f), over + Vector3.up * (rest + 0.2f), target))
            {
                jumpCooldown = 0.5f;
                return;
            }

            float g = Gravity();
            float h = rise + 0.3f;
            // Launch speed for apex h, from v = sqrt(2 g h), with an 8% margin so the jump clears
            // the lip.
            float peak = Mathf.Sqrt(2f * g * h) * 1.08f;
            // Flight time is the rise to the apex plus the time to fall the last 0.3 m from rest,
            // since sqrt(2 * 0.3 / g) = sqrt(0.6 / g). With g = 9.81 and a 0.7 m rise, h = 1.0,
            // peak = 4.43 * 1.08 = 4.78 m/s, and t = 0.49 + 0.25 = 0.73 s.
            float t = peak / g + Mathf.Sqrt(0.6f / g);

            Vector3 d = over - feet;
            d.y = 0f;
            // The 0.3 s floor caps horizontal speed on very short flights.
            Vector3 vel = d / Mathf.Max(0.3f, t) + Vector3.up * peak;

            // Stop following and walking for the duration of the arc.
            er.DisableFollowPosition(t + 0.15f, 10f);
            enemy.NavMeshAgent.Stop(t);

            er.JumpImpulse();

            enemy.Grounded.GroundedDisable(0.15f);

            // Set the launch velocity directly.
            er.rb.AddForce(vel - er.rb.linearVelocity, ForceMode.VelocityChange);

            jumpCooldown = 1.2f;
            // Perched() counts this down and keeps the agent's path from being followed until it
            // runs out.
            airborne = t + 0.3f;
            if (pack.MayHonk(0.5f, 1.5f))
            {
                Honk(0.9f);
            }
            Plugin.Log.LogDebug($"SCP-1507 jumps {rise:0.00} m up after {target.playerName}.");
        }

        /// <summary>
        /// Counts down the airborne time after a jump and, once the body has landed
        /// above the agent's level, steers it across that surface towards the target.
        /// Returns true while the agent's own path shouldn't be followed.
        /// </summary>
        private bool Perched(PlayerAvatar target, float speed)
        {
            EnemyRigidbody er = enemy.Rigidbody;
            if (airborne > 0f)
            {
                airborne -= Time.deltaTime;
                return true;
            }

            // Still down at the agent's level: nothing to do here.
            if (er.transform.position.y - transform.position.y < 0.4f)
            {
                return false;
            }

            // Up above the agent but still in the air: let it land first.
            if (enemy.HasGrounded && !enemy.Grounded.grounded)
            {
                return true;
            }

            Steer(target, speed * 0.6f);
            return true;
        }

        /// <summary>
        /// Pushes the rigidbody straight towards the player's feet, sidestepping
        /// when it gets stuck against something.
        /// </summary>
        private void Steer(PlayerAvatar target, float speed)
        {
            EnemyRigidbody er = enemy.Rigidbody;

            er.DisableFollowPosition(0.2f, 10f);

            Vector3 d = target.transform.position - er.transform.position;
            d.y = 0f;
            // Within 0.55 m, aim for zero horizontal speed and just stay put.
            bool strafe = d.magnitude > 0.55f;

            // If we're barely moving across the ground, we've been pinned against
            // something — step off to one side and go round.
            Vector3 velocity = er.rb.linearVelocity;
            if (sidestep > 0f)
            {
                sidestep -= Time.deltaTime;
            }
            else
            {
                Vector2 across = new Vector2(velocity.x, velocity.z);
                // If the body moves at under 20% of the wanted speed for over 0.4 s, it turns 70°
                // to alternating sides for 0.55 s.
                if (strafe && across.magnitude < speed * 0.2f)
                {
                    if ((stuckFor += Time.deltaTime) > 0.4f)
                    {
                        stuckFor = 0f;
                        sidestep = 0.55f;
                        side = -side;

                        // Hop out of it, but only from the ground.
                        if (!enemy.HasGrounded || enemy.Grounded.grounded)
                        {
                            er.rb.AddForce(Vector3.up * 2.2f, ForceMode.VelocityChange);
                        }
                    }
                }
                else
                {
                    stuckFor = 0f;
                }
            }

            if (sidestep > 0f && strafe)
            {
                d = Quaternion.Euler(0f, 70f * side, 0f) * d;
            }

            Vector3 to = strafe ? d.normalized * speed : Vector3.zero;

            // Ease the horizontal velocity towards the wanted one.
            Vector3 force = Vector3.ClampMagnitude(new Vector3(to.x - velocity.x, 0f, to.z - velocity.z), 20f * Time.deltaTime);
            er.rb.AddForce(force, ForceMode.VelocityChange);
        }

        /// <summary>
        /// When the player stands just off the navmesh, close by, at about our height
        /// and in clear line, steer the body directly to them.
        /// </summary>
        private bool Squeeze(PlayerAvatar target, float speed)
        {
            Vector3 player = target.transform.position;
            Vector3 feet = RealFeet;

            // Cached for 0.3 s: sampling the navmesh every frame isn't needed.
            if ((coverCheck -= Time.deltaTime) <= 0f)
            {
                coverCheck = 0.3f;
                // The target is off the navmesh when the nearest mesh point within 2 m is more
                // than 0.45 m away across the ground but within 0.6 m in height. With no mesh
                // within 2 m, the result is false.
                targetOffMesh = NavMesh.SamplePosition(player, out NavMeshHit hit, 2f, NavMesh.AllAreas) &&
                    Flat(hit.position, player) > 0.45f &&
                    Mathf.Abs(hit.position.y - player.y) < 0.6f;
            }
            if (!targetOffMesh)
            {
                return false;
            }

            if (
                Flat(feet, player) > 3.5f ||
                Mathf.Abs(player.y - feet.y) > 0.5f ||

                Blocked(feet + Vector3.up * 0.25f, player + Vector3.up * 0.25f, target)
            )
            {
                return false;
            }

            Steer(target, speed * 0.5f);
            return true;
        }

        //
        // Peck
        //
        private void Peck(PlayerAvatar target)
        {
            // Each peck interval varies by ±15%.
            peckCooldown = Plugin.PeckInterval * Random.Range(0.85f, 1.15f);

            // Damage goes out only when Pack.Owe returns a positive amount.
            int owed = Pack.Owe(target, Plugin.PeckDamage.Value);
            if (owed > 0 && target.playerHealth)
            {
                target.playerHealth.HurtOther(owed, Vector3.zero, false, SemiFunc.EnemyGetIndex(enemy));
            }

            // The pack paces how often its members honk.
            bool honk = pack.MayHonk(0.6f, 1.6f);
            if (SemiFunc.IsMultiplayer())
            {
                // All includes the host, so it plays the peck animation and sound through the same
                // path as every client.
                photonView.RPC(nameof(Scp1507_PeckRPC), RpcTarget.All, honk);
            }
            else
            {
                Scp1507_PeckRPC(honk);
            }
        }

        //
        // Honk
        //
        private void Honk(float volume)
        {
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC(nameof(Scp1507_HonkRPC), RpcTarget.All, volume);
            }
            else
            {
                Scp1507_HonkRPC(volume);
            }
        }

        private void SendAlert()
        {
            if (SemiFunc.IsMultiplayer())
            {
                // Others only: the host has already set alert locally.
                photonView.RPC(nameof(Scp1507_AlertRPC), RpcTarget.Others, alert);
            }
        }

        //
        // Rotation logic
        //
        private void RotationLogic(bool attacking)
        {
            Vector3 velocity = enemy.NavMeshAgent.AgentVelocity;

            // Close to a sighted target, face them rather than the way we're moving.
            if (attacking && pack.Target && pack.Sighted && Flat(Feet, pack.Target.transform.position) < 2.5f)
            {
                // Within 2.5 m of a sighted target, face them rather than the path.
                velocity = pack.Target.transform.position - transform.position;
            }

            velocity.y = 0f;
            // Below 0.1 m/s keep the last heading, so the bird doesn't snap around while nearly
            // still.
            if (velocity.sqrMagnitude > 0.01f)
            {
                rotationTarget = Quaternion.LookRotation(velocity);
            }

            transform.rotation = SemiFunc.SpringQuaternionGet(rotationSpring, rotationTarget);

            enemy.Rigidbody.rotationSpeedIdle = 3f;
            enemy.Rigidbody.rotationSpeedChase = 8f;
        }

        //
        // Line of sight. Ignores our own colliders, players and other enemies.
        //
        private bool Blocked(Vector3 a, Vector3 b, PlayerAvatar target)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // A segment under 5 cm counts as clear.
            if (len < 0.05f)
            {
                return false;
            }

            int mask = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
            // RaycastNonAlloc returns hits in no particular order, and only the first 16. Order
            // doesn't matter here because any hit that isn't skipped counts as blocking. The
            // static buffer is shared by all birds.
            int n = Physics.RaycastNonAlloc(a, d / len, hits, len, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = hits[i].collider;
                if (!c)
                {
                    continue;
                }

                // Skip our own colliders.
                if (enemy && enemy.EnemyParent && c.transform.IsChildOf(enemy.EnemyParent.transform))
                {
                    continue;
                }

                if (c.GetComponentInParent<PlayerAvatar>() || c.GetComponentInParent<PlayerTumble>() || c.GetComponentInParent<Enemy>())
                {
                    continue;
                }
                return true;
            }

            return false;
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        //
        // Spawn, despawn, speed etc. impulse, to mitigate multiplayer state desynchronization issues
        private bool Impulse()
        {
            // True once per state entry, because Set() re-arms it.
            if (!impulse)
            {
                return false;
            }

            impulse = false;

            return true;
        }

        private void StopMoving()
        {
            // No 'agent actions', to have the enemy stay in place
            enemy.NavMeshAgent.ResetPath();
            // Warp the agent onto the body so the two don't drift apart while still.
            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
        }

        private void Set(State s)
        {
            if (s == state)
            {
                return;
            }

            state = s;
            impulse = true;
            timer = 0;
        }

        /// <summary>
        /// On spawn from the level generator.
        /// </summary>
        public void OnSpawn()
        {
            if (pivot)
            {
                pivot.gameObject.SetActive(true);
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // Spawn the enemy
            SemiFunc.EnemySpawn(enemy);

            // Starting state
            state = State.Despawn;
            Set(State.Spawn);
            // A random first cooldown of up to 1 s, so a pack arriving together doesn't peck in
            // unison.
            peckCooldown = Random.value;

            // Pick the look: the leader gets its own, the rest a random variant.
            bool leader = pack.IsLeader(this);
            // Look index into Builder1507.Looks: 4 for the leader. The squad roll is made only by
            // birds that failed the ZombieChance roll; the rest get 0.
            int lookIndex = 0;
            if (leader)
            {
                lookIndex = 4;
            }
            else if (Random.value < Plugin.ZombieChance.Value)
            {
                lookIndex = 1;
            }
            else if (Random.value < Plugin.SquadChance.Value)
            {
                lookIndex = Random.value < 0.5f ? 2 : 3;
            }

            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC(nameof(Scp1507_LookRPC), RpcTarget.All, lookIndex, leader);
            }
            else
            {
                Scp1507_LookRPC(lookIndex, leader);
            }
        }

        /// <summary>
        /// On damage.
        /// </summary>
        public void OnHurt()
        {
            shake = 0.3f;

            soundHurt?.Play(voice ? voice.transform.position : transform.position, 0.8f);

            // The nearest player is taken as the attacker and alerts the pack.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || state == State.Despawn)
            {
                return;
            }

            PlayerAvatar attacker = null;
            // Only players within 8 m are considered. If none is found, the hit alerts nobody.
            float nearest = 8f;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (!Pack.Noticeable(player))
                {
                    continue;
                }
                float d = Vector3.Distance(player.transform.position, Feet);
                if (d < nearest)
                {
                    nearest = d;
                    attacker = player;
                }
            }
            if (attacker && pack.Spot(attacker))
            {
                Honk(1f);
            }
        }

        /// <summary>
        /// On death.
        /// </summary>
        public void OnDeath()
        {
            Vector3 at = body ? body.position : transform.position;
            soundDeath?.Play(at, 0.9f);

            // PlayClipAtPoint spawns its own temporary object, so the honk
            // outlives the hidden model.
            if (voice)
            {
                AudioSource.PlayClipAtPoint(Assets1507.Honk(), at + Vector3.up * 0.5f, 0.6f);
            }

            Gibs.Burst(
                body,
                bodyRenderer ? bodyRenderer.sharedMaterial : null,
                health ? health.hurtDirection : Vector3.zero
            );

            // Leave only the pieces behind.
            if (pivot)
            {
                pivot.gameObject.SetActive(false);
            }

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Patches.MarkDead(enemy.EnemyParent);
                enemy.EnemyParent.Despawn();
            }
        }

        /// <summary>
        /// Distance from the feet up to the nearest obstruction overhead (99 = clear).
        /// Swept at 12.5 Hz from a few points along the body and cached in between.
        /// </summary>
        private float Ceiling(Vector3 rbPos, float h)
        {
            if ((ceilingTimer -= Time.deltaTime) > 0f)
            {
                return ceilingAt;
            }
            ceilingTimer = 0.08f;
            // The bob is taken out of the pivot's height so the probes don't rise and fall with
            // each hop.
            Vector3 p = pivot.position - Vector3.up * (pivot.localPosition.y - pivotHome.y);

            Vector3 across = pivot.forward;
            across.y = 0f;
            across = across.sqrMagnitude > 0.01f ? across.normalized : Vector3.forward;

            int mask = SemiFunc.LayerMaskGetVisionObstruct();
            float roof = 99f;
            foreach (float f in CeilingProbes)
            {
                // The probes are spaced along the facing direction at 0, 0.15h and 0.3h, so with
                // height 1 they sit 0, 0.15 and 0.3 m ahead.
                Vector3 origin = p + across * (f * h) + Vector3.up * 0.15f;
                int n = Physics.RaycastNonAlloc(origin, Vector3.up, ceilingHits, h + 0.2f, mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = ceilingHits[i].collider;
                    if (!c || enemy && enemy.EnemyParent && c.transform.IsChildOf(enemy.EnemyParent.transform))
                    {
                        continue;
                    }

                    if (c.GetComponentInParent<PlayerAvatar>() || c.GetComponentInParent<PlayerTumble>() || c.GetComponentInParent<Enemy>())
                    {
                        continue;
                    }

                    // Add back the 0.15 m the ray started above the feet, so the result is
                    // measured from the feet. The ray reaches h + 0.35 above the feet; anything
                    // higher counts as clear (99).
                    roof = Mathf.Min(roof, ceilingHits[i].distance + 0.15f);
                }
            }

            return ceilingAt = roof;
        }

        private void Animate()
        {
            if (!pivot || !body || !enemy || !enemy.Rigidbody)
            {
                return;
            }

            // Floor dt so the velocity divisions below never divide by zero.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);

            // Step speed from actual movement of the rigidbody.
            Vector3 now = enemy.Rigidbody.transform.position;
            Vector3 v = (now - lastPos) / dt;
            v.y = 0f;
            lastPos = now;
            // Exponential smoothing, so the result doesn't depend on frame rate. Speed is capped
            // at 10 so a warp or teleport doesn't spike the gait.
            speedSmoothed = Mathf.Lerp(speedSmoothed, Mathf.Min(v.magnitude, 10f), 1f - Mathf.Exp(-10f * dt));

            float height = Plugin.Height.Value;
            // Full walking motion is reached at 2 m/s.
            float moving = Mathf.Clamp01(speedSmoothed / 2f);

            // Step rate rises with speed.
            float gait = 2.2f + speedSmoothed * 1.1f;

            // Idle hops advance the phase as if walking at full pace.
            walkPhase += dt * gait * Mathf.Max(moving, idleHopT > 0f ? 1f : 0f);
            if (walkPhase >= 1f)
            {
                // Keep the remainder so the next hop starts in step.
                walkPhase -= Mathf.Floor(walkPhase);
                // About 18% of steps are big 1.9× hops; the rest vary between 0.8 and 1.15.
                hopSize = Random.value < 0.18f ? 1.9f : Random.Range(0.8f, 1.15f);
                hopSide = -hopSide;
            }

            // 0 → 1 → 0 over one step.
            float hop = 4f * walkPhase * (1f - walkPhase);

            // Higher hops while chasing.
            float amp = (alert ? 0.20f : 0.11f) * height * hopSize;

            float bob = hop * amp * Mathf.Max(moving, idleHopT > 0f ? 1f : 0f);

            // Sway and lean only belong to an actual step.
            float sway = hopSide * hop * 6f * moving;
            float lean = 8f * moving + (hop - 0.5f) * -10f * moving;

            // Now and then, a short burst of hops while standing still.
            if (idleHopT > 0f)
            {
                idleHopT -= dt;
            }
            else if (moving < 0.15f && !enemy.IsStunned() && grazeT <= 0f)
            {
                idleHopWait -= dt;
                if (idleHopWait <= 0f)
                {
                    // The integer Range gives 1 to 3 hops, and dividing by gait turns that into
                    // seconds. At a standstill (gait 2.2), one hop lasts about 0.45 s.
                    idleHopT = Random.Range(1, 4) / gait;
                    idleHopWait = Random.Range(3f, 9f);
                    walkPhase = 0f;
                }
            }

            // Lean with fast vertical movement, so jumps and landings read.
            float vy = (now.y - lastY) / dt;
            lastY = now.y;
            if (Mathf.Abs(vy) > 1.2f)
            {
                // Rising pitches back and falling pitches forward. For example, vy = 3 m/s gives
                // -18°. The lean is capped at ±25° and ignored below 1.2 m/s.
                lean += Mathf.Clamp(-vy * 6f, -25f, 25f);
            }

            // Peck: pitch forward and back over PeckTime.
            if (peckT > 0f)
            {
                peckT -= dt;
                float p = 1f - Mathf.Clamp01(peckT / PeckTime);
                // The peck lean peaks at 42° halfway through PeckTime.
                lean += Mathf.Sin(Mathf.PI * p) * 42f;
            }

            // Occasional head-down graze while idle and standing still.
            bool stunnedNow = enemy.IsStunned();
            if (!alert && !stunnedNow && moving < 0.15f)
            {
                if (grazeT > 0f)
                {
                    grazeT -= dt;
                }
                else if ((grazeWait -= dt) <= 0f)
                {
                    grazeT = GrazeTime;
                    grazeWait = Random.Range(2.5f, 8f);
                }
            }
            else
            {
                // Moving, alerted or stunned: an ongoing graze winds down three times faster.
                grazeT = Mathf.Max(0f, grazeT - dt * 3f);
            }

            if (grazeT > 0f)
            {
                // The graze fades in over its first 0.3 s and out over its last 0.3 s of the 1.1
                // s.
                float u = Mathf.Min(1f, Mathf.Min(grazeT, GrazeTime - grazeT) / 0.3f);
                lean += Mathf.SmoothStep(0f, 1f, u) * 60f;
            }

            // ---------------------------------------------------------------
            // Low ceilings
            // ---------------------------------------------------------------
            // Bow the body forward about its hinge just enough to fit underneath.
            float ceiling = Ceiling(now, height);

            float bow = 0f;
            // Only bow once the roof is within 2% of full height. Above that, the target bow is 0
            // and duck eases back upright.
            if (ceiling < height * 1.02f)
            {
                float hinge = 0.42f * height;
                float room = Mathf.Max(0f, ceiling - 0.06f - hinge);
                float bodyLen = height - hinge;
                // Bow angle from the hinge: the part of the body above the hinge must fit under
                // the roof with 6 cm to spare, so cos(angle) = room / body length. With height 1,
                // hinge 0.42 and body length 0.58: a ceiling at 0.8 leaves 0.32, a ratio of 0.55,
                // so the bow is about 56°. The 0.12 floor caps the bow at about 83°.
                bow = Mathf.Acos(Mathf.Clamp(room / bodyLen, 0.12f, 1f)) * Mathf.Rad2Deg;
            }

            // Ease into the bow, and straighten out once there's nothing overhead.
            duck = Mathf.MoveTowards(duck, bow, dt * 240f);

            if (duck > 1f)
            {
                // Keep the bow, and calm the bob and sway while ducking.
                lean = Mathf.Max(lean, duck);
                bob *= 0.3f;
                sway *= 0.5f;
            }

            if (stunnedNow)
            {
                sway += Mathf.Sin(Time.time * 23f) * 14f;
                lean += 10f;
            }

            if (shake > 0f)
            {
                shake -= dt;
                sway += Random.Range(-12f, 12f);
            }

            // Rebuilt from the rest position captured in Awake every frame, so the offsets never
            // accumulate.
            pivot.localPosition = pivotHome + Vector3.up * bob;

            Quaternion q = Quaternion.Euler(lean, 0f, sway);

            // Rotate about the hinge point rather than the body's own origin.
            Vector3 a = Vector3.up * 0.42f * height;
            body.localRotation = q;
            // Offsetting by a - q * a keeps the hinge point where it sits at rest, so the body
            // pivots about it. Position and rotation are both overwritten every frame.
            body.localPosition = a - q * a;
        }

        //
        // RPCs. Only the master client may send them.
        //
        [PunRPC]
        public void Scp1507_AlertRPC(bool alerted, PhotonMessageInfo info = default)
        {
            // Clients change alert only through this RPC.
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            alert = alerted;
        }

        [PunRPC]
        public void Scp1507_LookRPC(int lookIndex, bool leader, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            look = lookIndex;
            if (pivot)
            {
                pivot.gameObject.SetActive(true);
            }

            if (glasses)
            {
                glasses.SetActive(leader);
            }

            Material[] m = Builder1507.Looks;
            // With no renderer, no looks, or an out-of-range index, the material stays as it is.
            // Pivot and glasses are still updated above.
            if (!bodyRenderer || m == null || lookIndex < 0 || lookIndex >= m.Length)
            {
                return;
            }

            // Swap the material, carry over the hurt overlay colour, and let the
            // health component flash the new instance instead of the old one.
            Material sharedPrev = bodyRenderer.sharedMaterial;
            int prop = Shader.PropertyToID("_ColorOverlay");
            Color tint = sharedPrev && sharedPrev.HasProperty(prop) ? sharedPrev.GetColor(prop) : Color.red;

            bodyRenderer.sharedMaterial = m[lookIndex];
            // Reading .material makes this renderer its own copy of the new shared material. The
            // overlay colour and the health component's flash list are moved onto that copy, so
            // hurt flashes still show after the swap.
            Material mat = bodyRenderer.material;
            if (mat.HasProperty(prop))
            {
                mat.SetColor(prop, tint);
                mat.SetFloat("_ColorOverlayAmount", 0f);
            }
            if (health && health.instancedMaterials != null)
            {
                if (sharedPrev)
                {
                    health.instancedMaterials.Remove(sharedPrev);
                }
                health.instancedMaterials.Add(mat);
            }
        }

        [PunRPC]
        public void Scp1507_PeckRPC(bool honk, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            peckT = PeckTime;

            Vector3 at = body
                ? body.TransformPoint(new Vector3(0f, 0.6f, 0.3f))
                : transform.position;
            soundPeck?.Play(at, 0.45f);

            // A little honk of its own on some pecks.
            if (honk)
            {
                PlayHonk(0.8f);
            }
        }

        [PunRPC]
        public void Scp1507_HonkRPC(float volume, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            PlayHonk(volume);
        }

        private void PlayHonk(float volume)
        {
            if (!voice)
            {
                return;
            }

            // Vary the pitch a little.
            voice.pitch = Random.Range(0.9f, 1.2f);
            voice.PlayOneShot(Assets1507.Honk(), volume);
        }
    }
}
