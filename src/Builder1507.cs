/*
 * Builds the SCP-1507 enemy once by cloning the game's gnome prefab. The clone has the gnome's own
 * behaviour removed and its events and visuals silenced, then gets a flamingo model, materials, a
 * voice source and an AI1507 component. The clone lives under an inactive, persistent holder, so
 * it never runs as a live object. A copied EnemySetup, optionally with its own rarity preset, and
 * an EnemyContent whose spawn list repeats the clone are handed to REPOLib for registration.
 * Looks, Glasses and GnomeGroup stay in static fields for other code to read once BuildAndRegister
 * has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;

namespace SCP1507;

// The gnome enemy gets stripped down to a shell, with the flamingo's pilot and model
// attached after, then registered as the prefab spawned.
internal static class Builder1507
{
    public const string PrefabName = "Enemy - SCP-1507";

    public static EnemySetup Setup;

    private static bool tried;

    internal static Material[] Looks;

    internal static Material Glasses;

    /// <summary>
    /// This stays 4 until BuildAndRegister counts the gnome prefabs in the gnome setup.
    /// </summary>
    internal static int GnomeGroup = 4;

    public static void BuildAndRegister(EnemyDirector director)
    {
        // The flag is set before any work, so a build that throws part way is not attempted again
        // on a later call.
        if (tried) return;
        tried = true;

        EnemySetup gnomeSetup = null;
        // The first setup across the three difficulty lists whose name contains Gnome is used.
        // Unity's null check skips destroyed entries.
        foreach (EnemySetup setup in director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3))
        {
            if (setup && setup.name.Contains("Gnome"))
            {
                gnomeSetup = setup;
                break;
            }
        }
        if (gnomeSetup == null) throw new Exception("Could not find REPO's Gnome enemy to build on. The game may have been updated.");

        GameObject gnomePrefab = gnomeSetup.spawnObjects.Select(r => r?.Prefab).FirstOrDefault(p => p && p.GetComponent<EnemyParent>() && p.GetComponentInChildren<EnemyGnome>(true));
        if (gnomePrefab == null) throw new Exception("The Gnome enemy has no gnome prefab.");
        // This counts the spawn objects that carry an EnemyGnome and clamps the result to 1..8. A
        // setup listing four gnome prefabs gives 4, and one with none still gives 1.
        GnomeGroup = Mathf.Clamp(gnomeSetup.spawnObjects.Count(r => r?.Prefab && r.Prefab.GetComponentInChildren<EnemyGnome>(true)), 1, 8);
        EnemyParent source = gnomePrefab.GetComponent<EnemyParent>();
        Plugin.Log.LogInfo($"Gnomes: groups of {GnomeGroup}, tier {(int)source.difficulty + 1}, rarity {(gnomeSetup.rarityPreset ? gnomeSetup.rarityPreset.chance : -1)}, "
                           + $"spawned {source.SpawnedTimeMin:0}-{source.SpawnedTimeMax:0}s, despawned {source.DespawnedTimeMin:0}-{source.DespawnedTimeMax:0}s.");
        // A clone parented under an inactive object is inactive in the hierarchy, so its Awake and
        // Start do not run while it sits as a template. The holder also survives scene loads and
        // is hidden and never saved.
        GameObject holder = new("SCP-1507 Prefabs");
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(holder);

        GameObject flamingo = UnityEngine.Object.Instantiate(gnomePrefab, holder.transform);
        flamingo.name = PrefabName;
        EnemyParent parent = flamingo.GetComponent<EnemyParent>();
        Enemy enemy = flamingo.GetComponentInChildren<Enemy>(true);
        EnemyRigidbody body = flamingo.GetComponentInChildren<EnemyRigidbody>(true);
        if (!enemy || !body) throw new Exception("The Gnome prefab is missing its Enemy or EnemyRigidbody.");

        // The mixer, base material and gnome sounds are read before the gnome components are
        // destroyed below, because the sounds come from EnemyGnome itself.
        AudioMixerGroup mixer = flamingo.GetComponentsInChildren<AudioSource>(true).Select(a => a.outputAudioMixerGroup).FirstOrDefault(g => g);
        // A non-particle material with a _ColorOverlay property is preferred as the base for the
        // flamingo materials; failing that, any material is used.
        Material baseLook = flamingo.GetComponentsInChildren<Renderer>(true).Where(r => r is not ParticleSystemRenderer).Select(r => r.sharedMaterial).FirstOrDefault(m => m && m.HasProperty("_ColorOverlay"))
                            ?? flamingo.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m);
        EnemyGnome gnome = flamingo.GetComponentInChildren<EnemyGnome>(true);
        Sound gnomeHurt = gnome.soundHurt;
        Sound gnomeDeath = gnome.soundDeath;
        Sound gnomePeck = gnome.soundImpactLight;

        foreach (MonoBehaviour behaviour in flamingo.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // DestroyImmediate removes every component whose type name begins with EnemyGnome
            // within this call, before AI1507 is added.
            if (behaviour && behaviour.GetType().Name.StartsWith("EnemyGnome")) UnityEngine.Object.DestroyImmediate(behaviour);
        }
        // The gnome's animators, renderers and lights, and its autoplaying audio and particles,
        // are switched off rather than removed, so the components themselves remain on the clone.
        foreach (Animator animator in flamingo.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
        foreach (Renderer renderer in flamingo.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        foreach (Light light in flamingo.GetComponentsInChildren<Light>(true)) light.enabled = false;
        foreach (AudioSource audioSource in flamingo.GetComponentsInChildren<AudioSource>(true)) audioSource.playOnAwake = false;
        foreach (ParticleSystem particles in flamingo.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particles.main;
            main.playOnAwake = false;
        }
        EnemyStateSpawn spawn = enemy.GetComponent<EnemyStateSpawn>();
        // Replacing each UnityEvent with a fresh one drops the listeners serialized in the prefab,
        // including any that pointed at the gnome components removed above.
        if (spawn) spawn.OnSpawn = new UnityEvent();
        EnemyVision vision = enemy.GetComponent<EnemyVision>();
        if (vision)
        {
            vision.onVisionTriggered = new UnityEvent();
            vision.enabled = false;
        }
        EnemyStateInvestigate investigate = enemy.GetComponent<EnemyStateInvestigate>();
        if (investigate)
        {
            investigate.onInvestigateTriggered = new UnityEvent();
            investigate.OnlyEvent = true;
        }
        EnemyHealth health = enemy.GetComponent<EnemyHealth>();
        if (health)
        {
            health.onHurt = new UnityEvent();
            health.onDeathStart = new UnityEvent();
            health.onDeath = new UnityEvent();
            health.onObjectHurt = new UnityEvent();
            health.health = Plugin.Health.Value;
            health.spawnValuable = false;
            health.impactHurt = true;
            // Impact damage scales from the configured health. With Health 30, light impacts deal
            // 10, medium 30 and heavy 90, and the light value never drops below 1.
            health.impactLightDamage = Mathf.Max(1, Plugin.Health.Value / 3);
            health.impactMediumDamage = Plugin.Health.Value;
            health.impactHeavyDamage = Plugin.Health.Value * 3;
        }
        // Reflection reaches every UnityEvent field on EnemyRigidbody, public or private, so none
        // of them keeps a serialized listener.
        foreach (FieldInfo field in typeof(EnemyRigidbody).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (field.FieldType == typeof(UnityEvent)) field.SetValue(body, new UnityEvent());
        }

        // Index 0 is the default look, given to the model below. The NTF and Chaos entries share
        // one albedo and differ only by tint, and only the zombie look has an emission texture.
        Looks = new[]
        {
            MakeMaterial(baseLook, "SCP-1507", "SCP1507_AlbedoTransparency", "SCP1507_Normal", Color.white, null),
            MakeMaterial(baseLook, "SCP-1507 Zombie", "SCP1507_zombie_AlbedoTransparency", "SCP1507_zombie_Normal", Color.white, "SCP1507_zombie_Emission"),
            MakeMaterial(baseLook, "SCP-1507 NTF", "SCP1507_clean_AlbedoTransparency", "SCP1507_Normal", new Color(0.10f, 0.55f, 1.00f), null),
            MakeMaterial(baseLook, "SCP-1507 Chaos", "SCP1507_clean_AlbedoTransparency", "SCP1507_Normal", new Color(0.12f, 0.45f, 0.20f), null),
            MakeMaterial(baseLook, "SCP-1507 Leader", "SCP1507_Alpha", "SCP1507_Normal", Color.white, null)
        };

        // With no albedo or normal texture, the glasses get the white texture under a near-black
        // tint.
        Glasses = MakeMaterial(baseLook, "SCP-1507 Sunglasses", null, null, new Color(0.03f, 0.03f, 0.035f), null);
        if (Glasses.HasProperty("_Smoothness")) Glasses.SetFloat("_Smoothness", 0.9f);

        float height = Plugin.Height.Value;
        int layer = body.gameObject.layer;

        GameObject pivot = new("SCP-1507 Model") { layer = layer };
        pivot.transform.SetParent(body.transform, false);
        // Raising the pivot to the lowest collider point puts the model's origin on the bottom of
        // the body's colliders.
        pivot.transform.localPosition = Vector3.up * ColliderFloor(body.transform);

        GameObject model = new("Flamingo") { layer = layer };
        model.transform.SetParent(pivot.transform, false);
        // The mesh is scaled uniformly by the configured height. The glasses, as its child, scale
        // with it.
        model.transform.localScale = Vector3.one * height;
        model.AddComponent<MeshFilter>().sharedMesh = Assets1507.Mesh("flamingo");
        MeshRenderer modelRenderer = model.AddComponent<MeshRenderer>();
        modelRenderer.sharedMaterial = Looks[0];

        GameObject glasses = new("Sunglasses") { layer = layer };
        glasses.transform.SetParent(model.transform, false);
        glasses.AddComponent<MeshFilter>().sharedMesh = Assets1507.Mesh("glasses");
        glasses.AddComponent<MeshRenderer>().sharedMaterial = Glasses;
        // The glasses start hidden and are handed to AI1507 below.
        glasses.SetActive(false);

        if (health) health.meshParent = pivot.transform;

        AudioSource voice = NewSource(pivot.transform, "1507 Voice", mixer, 20f);
        // The offsets are multiplied by height, so the voice stays at the same spot on the model
        // at any scale. Height 1 places it 0.95 up and 0.2 forward of the pivot.
        voice.transform.localPosition = new Vector3(0f, 0.95f * height, 0.2f * height);

        AI1507 ai = enemy.gameObject.AddComponent<AI1507>();
        ai.pivot = pivot.transform;
        ai.body = model.transform;
        ai.bodyRenderer = modelRenderer;
        ai.glasses = glasses;
        ai.voice = voice;
        ai.soundHurt = gnomeHurt;
        ai.soundDeath = gnomeDeath;
        ai.soundPeck = gnomePeck;
        parent.enemyName = "SCP-1507";
        parent.enemyNameLocalized = null;
        // A positive setting overrides the gnome's tier: it is clamped to 1..3 and shifted to the
        // zero-based enum, so 5 gives tier 3 (index 2). Zero or less keeps the gnome's tier.
        if (Plugin.Difficulty.Value > 0) parent.difficulty = (EnemyParent.Difficulty)(Mathf.Clamp(Plugin.Difficulty.Value, 1, 3) - 1);

        // Setup is a copy, so the gnome's own setup is left untouched.
        Setup = UnityEngine.Object.Instantiate(gnomeSetup);
        Setup.name = PrefabName;
        // A new preset is made when a rarity is configured or the gnome has none. With no
        // configured rarity, its chance is 100.
        if (Plugin.Rarity.Value > 0f || !gnomeSetup.rarityPreset)
        {
            RarityPreset preset = ScriptableObject.CreateInstance<RarityPreset>();
            preset.name = "Rarity - SCP-1507";
            preset.chance = Plugin.Rarity.Value > 0f ? Plugin.Rarity.Value : 100f;
            Setup.rarityPreset = preset;
            UnityEngine.Object.DontDestroyOnLoad(preset);
        }
        UnityEngine.Object.DontDestroyOnLoad(Setup);

        EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
        // EnemyContent's setup and spawn list are private fields, so they are written by name
        // through reflection.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
        // The spawn list holds the same clone eight times.
        AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, Enumerable.Repeat(flamingo, 8).ToList());
        Enemies.RegisterEnemy(content);

        Plugin.Log.LogInfo($"Registered SCP-1507 (tier {(int)parent.difficulty + 1}, rarity {Setup.rarityPreset?.chance}, packs {Plugin.RollPackSize()}ish, peck {Plugin.PeckDamage.Value} every {Plugin.PeckInterval:0.00}s).");
    }

    private static Material MakeMaterial(Material baseMat, string name, string albedo, string normal, Color tint, string emission)
    {
        // The copy keeps the base material's shader and settings. Without a base material, the
        // Standard shader is used.
        Material material = baseMat ? new Material(baseMat) : new Material(Shader.Find("Standard"));
        material.name = name;
        Texture tex = albedo != null ? Assets1507.Texture(albedo) : Texture2D.whiteTexture;
        Texture nrm = normal != null ? Assets1507.Texture(normal, true) : null;
        Texture emiss = emission != null ? Assets1507.Texture(emission) : null;

        // Property names differ between shaders, so each known name is tried and only the ones the
        // shader has are set.
        foreach (string property in new[] { "_BaseTexture", "_MainTex", "_BaseMap", "_AlbedoTexture" })
        {
            if (material.HasProperty(property)) material.SetTexture(property, tex);
        }
        foreach (string property in new[] { "_BaseColor", "_Color", "_AlbedoColor" })
        {
            if (material.HasProperty(property)) material.SetColor(property, tint);
        }
        if (material.HasProperty("_NormalTexture")) material.SetTexture("_NormalTexture", nrm);
        if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", nrm);
        // Normal strength is zeroed when no normal map is given, so whatever normal setting was
        // copied from the base has no effect.
        if (material.HasProperty("_NormalStrength")) material.SetFloat("_NormalStrength", nrm ? 1f : 0f);

        // The emission colour is a fixed green only when an emission texture exists. Otherwise the
        // colour is black and the texture slots get the black texture.
        Color emit = emiss ? new Color(0.44f, 0.88f, 0.52f) : Color.black;
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", emit);
        if (material.HasProperty("_EmissionTexture")) material.SetTexture("_EmissionTexture", emiss ? emiss : Texture2D.blackTexture);
        if (material.HasProperty("_EmissionMap"))
        {
            material.SetTexture("_EmissionMap", emiss ? emiss : Texture2D.blackTexture);
            if (emiss) material.EnableKeyword("_EMISSION");
        }
        // Metallic, smoothness, fresnel, tiling and offset are overwritten, so the values copied
        // from the base material are replaced.
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        if (material.HasProperty("_MetallicTexture")) material.SetTexture("_MetallicTexture", Texture2D.blackTexture);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.55f);
        if (material.HasProperty("_SmoothnessTexture")) material.SetTexture("_SmoothnessTexture", Texture2D.whiteTexture);
        if (material.HasProperty("_FresnelAmount")) material.SetFloat("_FresnelAmount", 0.2f);

        if (material.HasProperty("_TilingX"))
        {
            material.SetFloat("_TilingX", 1f);
            material.SetFloat("_TilingY", 1f);
        }
        if (material.HasProperty("_OffsetX"))
        {
            material.SetFloat("_OffsetX", 0f);
            material.SetFloat("_OffsetY", 0f);
        }
        material.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return material;
    }

    /// <summary>
    /// Returns the lowest y, in the body's local space, among sample points on every non-trigger
    /// capsule, box and sphere collider under the body. Other collider types are skipped, and if no
    /// usable collider is found the result is 0.
    /// </summary>
    private static float ColliderFloor(Transform body)
    {
        float floor = float.MaxValue;
        foreach (Collider collider in body.GetComponentsInChildren<Collider>(true))
        {
            if (collider.isTrigger) continue;
            Transform t = collider.transform;
            IEnumerable<Vector3> local;
            if (collider is CapsuleCollider c)
            {
                Vector3 axis = c.direction == 0 ? Vector3.right : c.direction == 1 ? Vector3.up : Vector3.forward;
                // This samples both ends of the capsule axis plus the point one radius below the
                // centre. For an upright capsule with centre (0,1,0), height 2 and radius 0.5, the
                // points have y 0, 2 and 0.5, so the floor is 0.
                float half = Mathf.Max(c.height * 0.5f, c.radius);
                local = new[] { c.center - axis * half, c.center + axis * half, c.center - Vector3.up * c.radius };
            }
            else if (collider is BoxCollider b)
            {
                Vector3 half = b.size * 0.5f;
                List<Vector3> corners = new();
                // Bits 0, 1 and 2 of i choose the sign for x, y and z. (i&1)*2-1, (i&2)-1 and
                // ((i&4)>>1)-1 each yield only -1 or 1, which gives all eight corners.
                for (int i = 0; i < 8; i++) corners.Add(b.center + Vector3.Scale(half, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, ((i & 4) >> 1) - 1)));
                local = corners;
            }
            else if (collider is SphereCollider s)
            {
                local = new[] { s.center - Vector3.up * s.radius };
            }
            else continue;

            foreach (Vector3 point in local)
            {
                // Converting through world space takes each collider's own position, rotation and
                // scale relative to the body into account.
                floor = Mathf.Min(floor, body.InverseTransformPoint(t.TransformPoint(point)).y);
            }
        }
        return floor == float.MaxValue ? 0f : floor;
    }

    /// <summary>
    /// Creates a fully 3D source with linear falloff from 1.5 units to maxDistance, no doppler
    /// shift and no autoplay, routed to the given mixer group.
    /// </summary>
    private static AudioSource NewSource(Transform parent, string name, AudioMixerGroup mixer, float maxDistance)
    {
        GameObject holder = new(name);
        holder.transform.SetParent(parent, false);
        AudioSource source = holder.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1.5f;
        source.maxDistance = maxDistance;
        source.dopplerLevel = 0f;
        source.outputAudioMixerGroup = mixer;
        return source;
    }
}
