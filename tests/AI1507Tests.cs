using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace SCP1507.Tests;

public class AI1507Tests
{
    /// <summary>
    /// Returns, in degrees, the angle between the body's tilted up axis and straight up: 0 when
    /// upright and 30 when the body is pitched 30° in any direction.
    /// </summary>
    private static float Lean(Transform body) => Vector3.Angle(body.localRotation * Vector3.up, Vector3.up);

    [Fact]
    public void ABirdJumpsOntoALedgeAndSqueezesToAPlayerOffTheNavmesh()
    {
        LevelGenerator level = Host.Level();
        List<AI1507> birds = Host.Spawn(level, new Vector3(0f, 0f, 26f), 6f);
        Pack pack = Host.PackOf(birds[0]);
        PlayerAvatar player = level.PlayerSpawn("Player", pack.Centre);
        Engine.Run(1f);

        // Just off the navmesh, in the yard at floor height.
        player.transform.position = new Vector3(pack.Centre.x, 0f, 31f);
        Engine.Run(5f);
        // The player stands at z 31, so passing 30.3 shows that at least one bird left the navmesh
        // and got close to the player.
        Assert.Contains(birds, b => Host.EnemyOf(b).Rigidbody.transform.position.z > 30.3f);

        // Up on a ledge 0.8 m high, within the player's jump height.
        LevelGenerator.AddBox("Ledge", new Vector3(pack.Centre.x, 0.4f, 24f), new Vector3(3f, 0.8f, 3f), false);
        player.transform.position = new Vector3(pack.Centre.x, 0.8f, 24f);
        Engine.Run(5f);
        // The ledge top is at 0.8 m, so a height above 0.75 m means the bird is standing on it,
        // and it must also be within 1.5 m of the player.
        Assert.Contains(birds, b => Host.EnemyOf(b).Rigidbody.transform.position.y > 0.75f && Vector3.Distance(b.RealFeet, player.transform.position) < 1.5f);
    }

    [Fact]
    public void BirdsBesideTheLeaderLookZombieOrSquadByChanceElsePlain()
    {
        LevelGenerator level = Host.Level();
        float zombie = Plugin.ZombieChance.Value, squad = Plugin.SquadChance.Value;
        try
        {
            // Each row sets both chances and gives the regex that every non-leader material name
            // must match. The chance 1 forces an outcome and 0 rules it out, so the (1, 1) row
            // expects Zombie even though squad is also certain.
            foreach ((float z, float q, string pattern) in new[] { (1f, 1f, "^SCP-1507 Zombie$"), (0f, 1f, "^SCP-1507 (NTF|Chaos)$"), (0f, 0f, "^SCP-1507$") })
            {
                (Plugin.ZombieChance.Value, Plugin.SquadChance.Value) = (z, q);
                List<AI1507> birds = Host.Spawn(level, Vector3.zero, 0f);
                // The first bird is left out because it is the leader. " (Instance)" is removed
                // because Unity adds it to the names of instantiated materials.
                Assert.All(birds.Skip(1), b => Assert.Matches(pattern, b.bodyRenderer.sharedMaterial.name.Replace(" (Instance)", "")));
            }
        }
        finally
        {
            (Plugin.ZombieChance.Value, Plugin.SquadChance.Value) = (zombie, squad);
        }
    }

    [Fact]
    public void AHurtBirdShakesCriesAndTurnsThePackOnTheNearestPlayerWithin8m()
    {
        LevelGenerator level = Host.Level();
        List<AI1507> birds = Host.Spawn(level, Vector3.zero);
        Pack pack = Host.PackOf(birds[0]);
        PlayerAvatar far = level.PlayerSpawn("Far", birds[0].Feet + new Vector3(9f, 0f, 0f));
        int heard = AudioSource.Played.Count;

        birds[0].GetComponent<EnemyHealth>().Hurt(1, Vector3.forward);
        // The only player is 9 m away, outside the 8 m range, so the hurt bird cries and shakes
        // but the pack stays Idle.
        Assert.Equal(Pack.Mode.Idle, pack.mode);
        Assert.Contains("Gnome Hurt", Host.PlayedSince(heard));
        Assert.True(Host.Get<float>(birds[0], "shake") > 0f);

        PlayerAvatar near = level.PlayerSpawn("Near", birds[0].Feet + new Vector3(-7f, 0f, 0f));
        birds[0].GetComponent<EnemyHealth>().Hurt(1, Vector3.forward);
        Assert.Equal(Pack.Mode.Attack, pack.mode);
        Assert.Same(near, pack.Target);
        Assert.NotSame(far, pack.Target);
    }

    [Fact]
    public void AStunnedBirdStopsAndResumesAndTheHostsDespawnRemovesIt()
    {
        List<AI1507> birds = Host.Spawn(Host.Level(), Vector3.zero);
        AI1507 bird = birds[0];
        Enemy enemy = Host.EnemyOf(bird);

        enemy.Stun(2f);
        Engine.Step();
        Assert.Equal(AI1507.State.Stun, bird.state);
        Assert.False(enemy.NavMeshAgent.HasPath());
        Engine.Run(2.1f);
        Assert.Equal(AI1507.State.Move, bird.state);

        // The host's spawned time, at most 240 s, runs out.
        for (float t = 0f; t < 241f && bird.Active; t += 0.1f) Engine.Step(0.1f);
        Assert.Equal(AI1507.State.Despawn, bird.state);
        Assert.False(enemy.EnemyParent.Spawned);
        Assert.False(bird.gameObject.activeInHierarchy);
    }

    [Fact]
    public void TheBirdHopsAsItWalksPecksAndBowsUnderALowCeiling()
    {
        AI1507 bird = Host.Spawn(Host.Level(), Vector3.zero, 0.5f)[0];
        float bob = 0f, lean = 0f;
        for (int frame = 0; frame < 240; frame++)
        {
            Engine.Step();
            bob = Mathf.Max(bob, bird.pivot.localPosition.y);
            lean = Mathf.Max(lean, Lean(bird.body));
        }
        Assert.True(bob > 0.01f);
        Assert.True(lean > 1f);

        bird.Scp1507_PeckRPC(false);
        Engine.Run(0.1f);
        Assert.True(Lean(bird.body) > 20f);

        Engine.Run(1f);
        // The beam is centred 0.95 m above the feet and is 0.3 m thick, so its underside is 0.8 m
        // above the feet.
        LevelGenerator.AddBox("Beam", bird.RealFeet + Vector3.up * 0.95f, new Vector3(3f, 0.3f, 3f), false);
        Engine.Run(0.5f);
        Assert.True(Host.Get<float>(bird, "duck") > 30f);
        // The body's lean must follow the duck angle to within 0.5°.
        Assert.True(Lean(bird.body) >= Host.Get<float>(bird, "duck") - 0.5f);
    }

    [Fact]
    public void TheHostSendsLookAlertPeckAndHonkAndClientsTakeThemOnlyFromTheMaster()
    {
        LevelGenerator level = Host.Level();
        // Sent RPCs are only recorded while in a room, so InRoom is turned on here and turned off
        // again in the finally block.
        PhotonNetwork.InRoom = true;
        try
        {
            List<AI1507> birds = Host.Spawn(level, Vector3.zero, 8f);
            level.PlayerSpawn("Player", Host.PackOf(birds[0]).Centre);
            Engine.Run(3f);

            List<string> sent = birds.SelectMany(b => b.GetComponent<PhotonView>().Sent).Select(e => $"{e.Method} {e.Target}").ToList();
            Assert.Contains("Scp1507_LookRPC All", sent);
            Assert.Contains("Scp1507_AlertRPC Others", sent);
            Assert.Contains("Scp1507_PeckRPC All", sent);
            Assert.Contains("Scp1507_HonkRPC All", sent);

            AI1507 bird = birds[1];
            // A sender built with false is not the master, as the test name says, so the look is
            // ignored; the same call from the master shows the leader's glasses and material.
            bird.Scp1507_LookRPC(4, true, new PhotonMessageInfo(new Player(false)));
            Assert.False(bird.glasses.activeInHierarchy);
            bird.Scp1507_LookRPC(4, true, new PhotonMessageInfo(new Player(true)));
            Assert.True(bird.glasses.activeInHierarchy);
            Assert.StartsWith("SCP-1507 Leader", bird.bodyRenderer.sharedMaterial.name);
        }
        finally
        {
            PhotonNetwork.InRoom = false;
        }
    }
}
