using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SCP1507;

// Loaded by the mod loader: binds the settings every other part reads, then applies the patches
// that build the bird when a level starts and spawn it as packs.
[BepInPlugin(Guid, "SCP-1507", "1.0.0")]
[BepInDependency("REPOLib")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "scp1507";

    internal static ManualLogSource Log;

    internal static ConfigEntry<int> Health;

    internal static ConfigEntry<float> Height;

    internal static ConfigEntry<int> Difficulty;

    internal static ConfigEntry<float> Rarity;

    internal static ConfigEntry<float> ChaseSpeed;

    internal static ConfigEntry<float> WalkSpeed;

    internal static ConfigEntry<float> Spacing;

    internal static ConfigEntry<float> SightRange;

    internal static ConfigEntry<float> JumpScale;

    internal static ConfigEntry<int> PeckDamage;

    internal static ConfigEntry<float> PecksPerSecond;

    internal static ConfigEntry<float> ZombieChance;

    internal static ConfigEntry<float> SquadChance;

    /// <summary>
    /// Seconds between one bird's pecks; 1.25 pecks a second give 0.8 s.
    /// </summary>
    internal static float PeckInterval => 1f / Mathf.Max(0.1f, PecksPerSecond.Value);

    private void Awake()
    {
        Log = Logger;
        Health = Config.Bind("Enemy", "Health", 30, "Health of each bird; impact damage follows it.");
        Height = Config.Bind("Enemy", "Height", 1f, "Height of the bird's model in metres.");
        Difficulty = Config.Bind("Enemy", "Difficulty", 0, "Tier 1 to 3; 0 keeps the Gnome's tier.");
        Rarity = Config.Bind("Enemy", "Rarity", 0f, "Spawn chance; 0 keeps the Gnome's rarity.");
        ChaseSpeed = Config.Bind("Movement", "ChaseSpeed", 4f, "Speed while chasing a player.");
        WalkSpeed = Config.Bind("Movement", "WalkSpeed", 1.5f, "Speed while roaming.");
        Spacing = Config.Bind("Movement", "Spacing", 1.2f, "Distance between birds of a pack.");
        SightRange = Config.Bind("Movement", "SightRange", 15f, "How far a bird sees players.");
        JumpScale = Config.Bind("Movement", "JumpScale", 1f, "Jump height as a share of the player's; 0 turns jumping off.");
        PeckDamage = Config.Bind("Attack", "PeckDamage", 4, "Damage of a peck.");
        PecksPerSecond = Config.Bind("Attack", "PecksPerSecond", 1.25f, "Pecks a second of one bird, and of all birds on one player.");
        ZombieChance = Config.Bind("Looks", "ZombieChance", 0.15f, "Chance, 0 to 1, that a bird looks like a zombie.");
        SquadChance = Config.Bind("Looks", "SquadChance", 0.2f, "Chance, 0 to 1, that a bird that is no zombie wears a squad's colours.");

        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo("SCP-1507 loaded.");
    }

    /// <summary>
    /// One less, as many or one more than a Gnome group, within 1 to 8.
    /// </summary>
    internal static int RollPackSize() => Mathf.Clamp(Builder1507.GnomeGroup + Random.Range(-1, 2), 1, 8);
}
