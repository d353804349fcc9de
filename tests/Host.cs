using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SCP1507.Tests;

// The host's part, as the game does it on the stand-ins: the loader creates the plug-in once,
// from a .cfg file that sets the health; each test starts a level of its own.
internal static class Host
{
    public const int ConfiguredHealth = 45;

    public static readonly string ConfigFile;

    public static readonly string LoadLog;

    static Host()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), $"scp1507-tests-{Environment.ProcessId}");
        Directory.CreateDirectory(Paths.ConfigPath);
        ConfigFile = Path.Combine(Paths.ConfigPath, $"{Plugin.Guid}.cfg");
        File.WriteAllText(ConfigFile, $"[Enemy]\nHealth = {ConfiguredHealth}\n");
        TextWriter console = Console.Out;
        StringWriter log = new();
        Console.SetOut(log);
        try
        {
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        }
        finally
        {
            Console.SetOut(console);
        }
        LoadLog = log.ToString();
    }

    /// <summary>
    /// A new level: a walkable floor 60 m across, a yard beyond z = 30 that is off the navmesh,
    /// the director and the level generator.
    /// </summary>
    public static LevelGenerator Level(out EnemyDirector director)
    {
        Engine.LoadLevel();
        UnityEngine.Random.InitState(int.TryParse(Environment.GetEnvironmentVariable("SEED"), out int seed) ? seed : 1507);
        PhotonNetwork.InRoom = false;
        PhotonNetwork.LocalPlayer = new Player(true);
        LevelGenerator.AddBox("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f), true);
        LevelGenerator.AddBox("Yard", new Vector3(0f, -0.5f, 35f), new Vector3(60f, 1f, 10f), false);
        GameObject level = new("Level");
        LevelGenerator generator = level.AddComponent<LevelGenerator>();
        director = level.AddComponent<EnemyDirector>();
        return generator;
    }

    public static LevelGenerator Level() => Level(out _);

    /// <summary>
    /// The level spawns SCP-1507 at the point; its birds are out of their spawn state after 1.5 s.
    /// </summary>
    public static List<AI1507> Spawn(LevelGenerator level, Vector3 at, float settle = 1.5f)
    {
        List<AI1507> birds = level.EnemySpawn(Builder1507.Setup, at).Select(p => p.GetComponentInChildren<AI1507>(true)).ToList();
        Engine.Run(settle);
        return birds;
    }

    public static Pack PackOf(AI1507 bird) => Get<Pack>(bird, "pack");

    public static Enemy EnemyOf(AI1507 bird) => bird.GetComponent<Enemy>();

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

    public static IEnumerable<string> PlayedSince(int count) => AudioSource.Played.Skip(count).Select(p => p.clip.name);
}
