/*
 * Checks the enemy-director hook that builds SCP-1507 out of the Gnome's setup. It must register
 * the bird once in the difficulty-1 list and leave the Gnome's setup unchanged. Without a Gnome,
 * the build must fail once and not be retried. Spawns must produce one pack with a single
 * sunglassed leader. A killed bird must stay down while a despawned one returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace SCP1507.Tests;

public class PatchesTests
{
    [Fact]
    public void DirectorStartRegistersTheBirdBuiltFromTheGnome()
    {
        Host.Level(out EnemyDirector director);

        // There must be exactly one setup with the bird's name, and it is the static Setup.
        EnemySetup setup = Assert.Single(director.enemiesDifficulty1, s => s.name == Builder1507.PrefabName);
        Assert.Same(Builder1507.Setup, setup);
        // The bird's setup holds 8 spawn objects, while the Gnome's keeps its 5.
        Assert.Equal(8, setup.spawnObjects.Count);
        GameObject prefab = setup.spawnObjects[0].Prefab;
        Assert.Equal("SCP-1507", prefab.GetComponent<EnemyParent>().enemyName);
        Assert.NotNull(prefab.GetComponentInChildren<AI1507>(true));
        // The Gnome's AI must be stripped from the copied prefab, or two AIs would run on one
        // body.
        Assert.Null(prefab.GetComponentInChildren<EnemyGnome>(true));
        // The Gnome's own setup is left as it was.
        Assert.Equal(5, director.enemiesDifficulty1.Single(s => s.name.Contains("Gnome")).spawnObjects.Count);
    }

    [Fact]
    public void WithoutAGnomeTheBuildThrowsOnceAndIsNotRetried()
    {
        Host.Level();
        EnemySetup built = Builder1507.Setup;
        // Clearing the private flag lets this test trigger a fresh build attempt.
        FieldInfo tried = typeof(Builder1507).GetField("tried", BindingFlags.Static | BindingFlags.NonPublic);
        tried.SetValue(null, false);
        int errors = Engine.Errors.Count;

        // Adding the director to an inactive holder lets its list be emptied before it becomes
        // active, so the build finds no Gnome on both loads.
        for (int level = 0; level < 2; level++)
        {
            Engine.LoadLevel();
            GameObject holder = new("Level");
            holder.SetActive(false);
            holder.AddComponent<EnemyDirector>().enemiesDifficulty1.Clear();
            holder.SetActive(true);
        }

        // Exactly one error across both loads shows the failed build is not retried on the second.
        Assert.Contains("Gnome", Assert.Single(Engine.Errors.Skip(errors)).Message);
        // A failed build keeps the setup built earlier.
        Assert.Same(built, Builder1507.Setup);
    }

    [Fact]
    public void ASpawnBringsInOnePackOf1To8Birds()
    {
        LevelGenerator level = Host.Level();
        HashSet<Pack> packs = new();
        for (int spawn = 0; spawn < 6; spawn++)
        {
            List<AI1507> birds = Host.Spawn(level, new Vector3(spawn * 4f, 0f, 0f), 0f);
            // Pack sizes stay within one of GnomeGroup.
            Assert.InRange(birds.Count, Builder1507.GnomeGroup - 1, Builder1507.GnomeGroup + 1);
            Assert.Single(birds.Select(Host.PackOf).Distinct());
            // Each spawn must make a new pack rather than join an earlier one.
            Assert.True(packs.Add(Host.PackOf(birds[0])));
            // The leader wears look 4 and the sunglasses; the rest go without.
            Assert.StartsWith("SCP-1507 Leader", birds[0].bodyRenderer.sharedMaterial.name);
            // Only the first bird's glasses are active; for 4 birds the expected sequence is true,
            // false, false, false.
            Assert.Equal(new[] { true }.Concat(birds.Skip(1).Select(_ => false)), birds.Select(b => b.glasses.activeInHierarchy));
            Assert.All(birds.Skip(1), b => Assert.DoesNotContain("Leader", b.bodyRenderer.sharedMaterial.name));
        }
        Assert.All(Object.FindObjectsOfType<AI1507>(), b => Assert.Equal(AI1507.State.Spawn, b.state));
        // After 1.1 seconds every bird has left Spawn for Move.
        Engine.Run(1.1f);
        Assert.All(Object.FindObjectsOfType<AI1507>(), b => Assert.Equal(AI1507.State.Move, b.state));
        // The registered setup keeps all eight prefabs for the next spawn.
        Assert.Equal(8, Builder1507.Setup.spawnObjects.Count);
    }

    [Fact]
    public void AKilledBirdStaysDownWhileADespawnedOneRespawns()
    {
        List<AI1507> birds = Host.Spawn(Host.Level(), Vector3.zero);
        AI1507 killed = birds[0], despawned = birds[1];
        int heard = AudioSource.Played.Count;

        killed.GetComponent<EnemyHealth>().Hurt(1000, Vector3.forward);
        Engine.Step();
        // Despawning is forced through the enemy state, not through damage, to contrast with the
        // kill.
        Host.EnemyOf(despawned).CurrentState = EnemyState.Despawn;
        Engine.Step();

        // Death: its sound, a honk, gibs flying, the model hidden and the bird despawned.
        Assert.Contains("Gnome Death", Host.PlayedSince(heard));
        Assert.Contains(Host.PlayedSince(heard), name => name.StartsWith("SCP-1507 honk"));
        Gibs[] gibs = Object.FindObjectsOfType<Gibs>();
        Assert.NotEmpty(gibs);
        Assert.True(gibs[0].GetComponent<Rigidbody>().linearVelocity.magnitude > 1f);
        Assert.False(killed.pivot.gameObject.activeInHierarchy);
        Assert.False(killed.Active);
        Assert.False(despawned.Active);

        // The 125 simulated seconds are long enough for the gibs to expire and for the despawned
        // bird to spawn again.
        Engine.Run(125f, 0.1f);

        Assert.Empty(Object.FindObjectsOfType<Gibs>());
        // A killed bird is never respawned.
        Assert.False(Host.EnemyOf(killed).EnemyParent.Spawned);
        Assert.True(despawned.Active);
    }
}
