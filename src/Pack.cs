using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace SCP1507;

// The birds of one spawn move, notice and fight as one flock. The host's birds drive it: each
// calls Tick every frame, and the pack works once per frame however many call.
public class Pack
{
    public enum Mode { Idle, Investigate, Attack }

    /// <summary>
    /// Without a sighting for this long, the pack gives up the chase.
    /// </summary>
    private const float ForgetTime = 4f;

    /// <summary>
    /// Investigating ends at this long even when the spot is not reached.
    /// </summary>
    private const float InvestigateTime = 12f;

    /// <summary>
    /// The pack that the birds of a spawn join; Patches sets it for the spawn's length.
    /// </summary>
    internal static Pack Forming;

    // When each player was last hurt by a peck, shared by all packs.
    private static readonly Dictionary<PlayerAvatar, float> pecked = new();

    private readonly List<AI1507> members = new();

    public Mode mode = Mode.Idle;

    public PlayerAvatar Target;

    public Vector3 LastSeenAt;

    public Vector3 Destination;

    private int tickedFrame = -1;
    private float seenAt = float.MinValue;
    private float modeSince;
    private float roamTimer;
    private float nextHonk;

    /// <summary>
    /// A member saw the target within the last half second; Look scans every 0.3 s.
    /// </summary>
    public bool Sighted => mode == Mode.Attack && Time.time - seenAt < 0.5f;

    /// <summary>
    /// Mean position of the active members, or the destination when none is.
    /// </summary>
    public Vector3 Centre
    {
        get
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (AI1507 member in members)
            {
                if (!member.Active) continue;
                sum += member.Feet;
                n++;
            }
            return n > 0 ? sum / n : Destination;
        }
    }

    public static Pack Join(AI1507 bird)
    {
        Pack pack = Forming ?? new Pack();
        if (pack.members.Count == 0) pack.Destination = bird.transform.position;
        pack.members.Add(bird);
        return pack;
    }

    public void Tick()
    {
        if (tickedFrame == Time.frameCount) return;
        tickedFrame = Time.frameCount;
        members.RemoveAll(member => !member.Active);

        switch (mode)
        {
            case Mode.Attack:
                if (!Alive(Target) || Time.time - seenAt > ForgetTime)
                {
                    Destination = LastSeenAt;
                    Set(Mode.Investigate);
                }
                break;
            case Mode.Investigate:
                if (Flat(Centre, Destination) < 2f || Time.time - modeSince > InvestigateTime) Set(Mode.Idle);
                break;
            case Mode.Idle:
                // Now and then the flock wanders together to a walkable point nearby.
                if ((roamTimer -= Time.deltaTime) <= 0f)
                {
                    roamTimer = Random.Range(6f, 14f);
                    Vector3 around = Centre + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(3f, 8f);
                    if (NavMesh.SamplePosition(around, out NavMeshHit hit, 4f, NavMesh.AllAreas)) Destination = hit.position;
                }
                break;
        }
    }

    /// <summary>
    /// A member sees the player. True only when this turns the pack on them; an alive target
    /// is kept rather than swapped.
    /// </summary>
    public bool Spot(PlayerAvatar player)
    {
        bool chasing = mode == Mode.Attack && Alive(Target);
        if (chasing && player != Target) return false;
        seenAt = Time.time;
        LastSeenAt = player.transform.position;
        if (chasing) return false;
        Target = player;
        Set(Mode.Attack);
        return true;
    }

    public void Hear(Vector3 position)
    {
        if (mode == Mode.Attack) return;
        Destination = position;
        Set(Mode.Investigate);
    }

    /// <summary>
    /// This bird's fixed offset around a point: member i sits on a golden-angle spiral at
    /// a + b × √i, so no two share a spot and the places keep while the pack stays the same.
    /// </summary>
    public Vector3 Slot(AI1507 bird, float a, float b)
    {
        int i = members.IndexOf(bird);
        if (i < 0)
        {
            // A bird back from a despawn takes the next free place.
            members.Add(bird);
            i = members.Count - 1;
        }
        return Quaternion.Euler(0f, i * 137.508f, 0f) * Vector3.forward * (a + b * Mathf.Sqrt(i));
    }

    /// <summary>
    /// True when the pack's next honk is due; the one after is min to max seconds away.
    /// </summary>
    public bool MayHonk(float min, float max)
    {
        if (Time.time < nextHonk) return false;
        nextHonk = Time.time + Random.Range(min, max);
        return true;
    }

    public bool IsLeader(AI1507 bird) => members.Count > 0 && members[0] == bird;

    public static bool Alive(PlayerAvatar player) => player && player.playerHealth && player.playerHealth.health > 0;

    public static bool Noticeable(PlayerAvatar player) => Alive(player) && !player.isDisabled;

    /// <summary>
    /// The damage a peck deals: a player takes at most one peck's damage per PeckInterval from
    /// all birds together, and a peck inside that window is owed 0.
    /// </summary>
    public static int Owe(PlayerAvatar player, int damage)
    {
        if (pecked.TryGetValue(player, out float at) && Time.time - at < Plugin.PeckInterval) return 0;
        pecked[player] = Time.time;
        return damage;
    }

    private void Set(Mode next)
    {
        mode = next;
        modeSince = Time.time;
    }

    private static float Flat(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }
}
