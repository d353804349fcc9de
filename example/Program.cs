// The start: does only the host's part on the stand-ins. The loader creates the plug-in, a level
// starts with a floor and one player, the level spawns SCP-1507, and the player walks into the pack,
// then runs off once hurt. Prints the plug-in's log, the sounds, and each second the pack and birds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using SCP1507;
using UnityEngine;

UnityEngine.Random.InitState(1507);
Chainloader.LoadPlugins(typeof(Plugin).Assembly);

Engine.LoadLevel();
GameObject level = new("Level");
LevelGenerator.AddBox("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(140f, 1f, 140f), true);
LevelGenerator generator = level.AddComponent<LevelGenerator>();
EnemyDirector director = level.AddComponent<EnemyDirector>();
PlayerAvatar player = generator.PlayerSpawn("Player", new Vector3(0f, 0f, 24f));

EnemySetup setup = director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3).First(s => s.name == "Enemy - SCP-1507");
List<AI1507> birds = generator.EnemySpawn(setup, Vector3.zero).Select(p => p.GetComponentInChildren<AI1507>(true)).ToList();
FieldInfo packField = typeof(AI1507).GetField("pack", BindingFlags.Instance | BindingFlags.NonPublic);
Pack pack = (Pack)packField.GetValue(birds[0]);
Console.WriteLine($"The level spawned a pack of {birds.Count}.");

int heard = 0;
bool running = false;
for (int second = 1; second <= 30; second++)
{
    for (int frame = 0; frame < 60; frame++)
    {
        // Walk towards the pack; once down to 84 health, run off out of its sight.
        running |= player.playerHealth.health <= 84;
        Vector3 goal = running ? new Vector3(-60f, 0f, 60f) : pack.Centre;
        player.transform.position = Vector3.MoveTowards(player.transform.position, goal, (running ? 10f : 1.5f) / 60f);
        Engine.Step(1f / 60f);
    }
    IEnumerable<string> sounds = AudioSource.Played.Skip(heard).GroupBy(p => p.clip.name).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key);
    heard = AudioSource.Played.Count;
    string looks = string.Join(", ", birds.Select(b => $"{b.state} {b.bodyRenderer.sharedMaterial.name.Replace(" (Instance)", "")}"));
    Console.WriteLine($"{second,2}s pack {pack.mode,-11} player health {player.playerHealth.health,3} at {player.transform.position} | {looks}");
    if (sounds.Any()) Console.WriteLine($"    sounds: {string.Join(", ", sounds)}");
}
