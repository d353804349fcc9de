/*
 * Drives spawned packs through engine steps to check their behaviour: idle formation, drifting to
 * a heard noise, sight that a wall blocks, chasing and pecking a player, and searching where the
 * player was last seen. The last two tests call Pack members directly. They check that peck damage
 * is throttled per player, that a living target is kept, and that only one honk is allowed per
 * alert. WalkSpeed is global config, so it is restored in finally.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SCP1507.Tests;

public class PackTests
{
    /// <summary>
    /// Distance in the ground plane with height dropped, so feet and centre compare fairly; (0,5,0)
    /// to (3,0,4) gives 5.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

    /// <summary>
    /// Steps at 60 per simulated second and stops early once done holds, so a 15-second budget
    /// allows roughly 900 steps.
    /// </summary>
    private static void RunUntil(System.Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds && !done(); t += 1f / 60f) Engine.Step();
    }

    [Fact]
    public void AnIdlePackKeepsTogetherOnDistinctSlotsAndANoiseDrawsIt()
    {
        List<AI1507> birds = Host.Spawn(Host.Level(), Vector3.zero, 6f);
        Pack pack = Host.PackOf(birds[0]);

        Assert.Equal(Pack.Mode.Idle, pack.mode);
        foreach (AI1507 bird in birds)
        {
            Assert.InRange(Flat(bird.Feet, pack.Centre), 0f, 5f);
            // More than 0.2 apart in the plane means no two birds share a slot.
            Assert.All(birds.Where(other => other != bird), other => Assert.True(Flat(bird.Feet, other.Feet) > 0.2f));
        }

        Vector3 noise = pack.Centre + new Vector3(12f, 0f, 0f);
        // A noise 12 units off, inside the 20-unit radius, must switch the mode at once, before
        // any step.
        SemiFunc.EnemyInvestigate(noise, 20f);
        Assert.Equal(Pack.Mode.Investigate, pack.mode);
        RunUntil(() => pack.mode == Pack.Mode.Idle, 15f);

        Assert.Equal(Pack.Mode.Idle, pack.mode);
        // Ending within 2 units of the noise shows the pack walked there before going idle again.
        Assert.InRange(Flat(pack.Centre, noise), 0f, 2f);
    }

    [Fact]
    public void APlayerInViewIsSpottedButNotBehindAWall()
    {
        LevelGenerator level = Host.Level();
        List<AI1507> birds = Host.Spawn(level, Vector3.zero, 8f);
        Pack pack = Host.PackOf(birds[0]);
        float walk = Plugin.WalkSpeed.Value;
        // Standing birds, so that none walks into the pillar; the player among them, where each
        // nearby bird sees all round, and as far from every bird as can be.
        Plugin.WalkSpeed.Value = 0f;
        try
        {
            // The candidates lie on rings of radius 0, 0.5, 1 and 1.5 (i % 4) at 40° turns; i = 5
            // gives 200° at 0.5. The point whose nearest bird is farthest away wins.
            Vector3 spot = Enumerable.Range(0, 36).Select(i => pack.Centre + Quaternion.Euler(0f, i * 40f, 0f) * Vector3.forward * (i % 4 * 0.5f))
                .OrderByDescending(p => birds.Min(b => Flat(b.Feet, p))).First();
            PlayerAvatar player = level.PlayerSpawn("Player", spot);
            // The pillar runs from the ground to a height of 4 at the player's own spot, so every
            // line of sight is blocked until it is destroyed.
            GameObject wall = LevelGenerator.AddBox("Pillar", spot + Vector3.up * 2f, new Vector3(0.4f, 4f, 0.4f), false);

            Engine.Run(1f);
            Assert.Equal(Pack.Mode.Idle, pack.mode);

            Object.Destroy(wall);
            Engine.Run(1f);
            Assert.Equal(Pack.Mode.Attack, pack.mode);
            Assert.Same(player, pack.Target);
        }
        finally
        {
            Plugin.WalkSpeed.Value = walk;
        }
    }

    [Fact]
    public void ASpottedPlayerIsChasedPeckedAndSoughtWhereLastSeen()
    {
        LevelGenerator level = Host.Level();
        List<AI1507> birds = Host.Spawn(level, Vector3.zero, 8f);
        Pack pack = Host.PackOf(birds[0]);
        PlayerAvatar player = level.PlayerSpawn("Player", pack.Centre);
        // Counting the sounds first lets PlayedSince see only those played during this test.
        int heard = AudioSource.Played.Count;

        Engine.Run(3f);
        Assert.Equal(Pack.Mode.Attack, pack.mode);
        // After three seconds the player must be hurt but still alive.
        Assert.InRange(player.playerHealth.health, 1, 99);
        Assert.Contains("Gnome Impact Light", Host.PlayedSince(heard));

        // A 6-unit move must be followed to within 2 units, so the pack tracks the target's
        // position.
        player.transform.position += new Vector3(0f, 0f, 6f);
        Engine.Run(2.5f);
        Assert.InRange(Flat(pack.Centre, player.transform.position), 0f, 2f);

        // Out of sight: the pack goes where the player was last seen, then idles.
        Vector3 seen = player.transform.position;
        // The far corner puts the player out of sight.
        player.transform.position = new Vector3(-28f, 0f, -28f);
        RunUntil(() => pack.mode != Pack.Mode.Attack, 6f);
        Assert.Equal(Pack.Mode.Investigate, pack.mode);
        // The pack heads for the last seen position, not the player's current one.
        Assert.InRange(Flat(pack.Destination, seen), 0f, 0.5f);
        RunUntil(() => pack.mode == Pack.Mode.Idle, 12f);
        Assert.Equal(Pack.Mode.Idle, pack.mode);
    }

    [Fact]
    public void TwoPecksOnOnePlayerWithinAnIntervalDealDamageOnce()
    {
        LevelGenerator level = Host.Level();
        PlayerAvatar player = level.PlayerSpawn("Player", Vector3.zero);
        Engine.Step();

        // Same player twice: the first call is owed the full 4, a second within PeckInterval gets
        // 0, and after the interval passes the full amount is owed again.
        Assert.Equal(4, Pack.Owe(player, 4));
        Assert.Equal(0, Pack.Owe(player, 4));
        Engine.Run(Plugin.PeckInterval + 0.05f);
        Assert.Equal(4, Pack.Owe(player, 4));
    }

    [Fact]
    public void ThePackKeepsAnAliveTargetAndHonksOncePerAlert()
    {
        LevelGenerator level = Host.Level();
        PlayerAvatar first = level.PlayerSpawn("First", Vector3.zero), second = level.PlayerSpawn("Second", Vector3.one);
        Engine.Step();
        // A bare Pack, not spawned, isolates the targeting logic.
        Pack pack = new();

        // Spot returns true only when a target is newly taken; re-spotting it, or spotting another
        // player while it lives, returns false.
        Assert.True(pack.Spot(first));
        Assert.False(pack.Spot(first));
        Assert.False(pack.Spot(second));
        // A noise during an attack changes neither target nor mode.
        pack.Hear(Vector3.one * 9f);
        Assert.Same(first, pack.Target);
        Assert.Equal(Pack.Mode.Attack, pack.mode);

        // At zero health the first player no longer counts as noticeable, so the second can be
        // taken.
        first.playerHealth.health = 0;
        Assert.False(Pack.Noticeable(first));
        Assert.True(pack.Spot(second));
        Assert.Same(second, pack.Target);

        Assert.True(pack.MayHonk(8f, 20f));
        // A second honk request within the same alert is refused.
        Assert.False(pack.MayHonk(0.5f, 1.5f));
    }
}
