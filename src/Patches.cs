using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace SCP1507;

// Hooks into the game: the bird is built when the first level's director starts, a spawn of it
// brings in one pack, and a killed bird stays down for the rest of the level.
[HarmonyPatch]
internal static class Patches
{
    private static readonly HashSet<EnemyParent> dead = new();

    public static void MarkDead(EnemyParent parent) => dead.Add(parent);

    [HarmonyPatch(typeof(EnemyDirector), "Awake")]
    [HarmonyPostfix]
    private static void DirectorAwake(EnemyDirector __instance)
    {
        // A new level: last level's dead are gone with it.
        dead.Clear();
        Builder1507.BuildAndRegister(__instance);
    }

    // The registered setup holds eight prefabs; a spawn brings in a rolled pack size of them,
    // and the birds that wake during it form one pack.
    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.EnemySpawn))]
    [HarmonyPrefix]
    private static void SpawnPack(EnemySetup enemySetup, out List<PrefabRef> __state)
    {
        __state = null;
        if (!enemySetup || enemySetup != Builder1507.Setup) return;
        __state = enemySetup.spawnObjects;
        enemySetup.spawnObjects = __state.Take(Plugin.RollPackSize()).ToList();
        Pack.Forming = new Pack();
    }

    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.EnemySpawn))]
    [HarmonyPostfix]
    private static void SpawnPackDone(EnemySetup enemySetup, List<PrefabRef> __state)
    {
        if (__state == null) return;
        enemySetup.spawnObjects = __state;
        Pack.Forming = null;
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Spawn))]
    [HarmonyPrefix]
    private static bool StayDead(EnemyParent __instance) => !dead.Contains(__instance);
}
