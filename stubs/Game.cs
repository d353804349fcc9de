// Stand-in for the game that loads the plug-in (global namespace): the enemy director with the
// Gnome's setup as the game's own content, the level's spawns, EnemyParent's spawn and despawn
// timers, Enemy and its parts, players with health, SemiFunc, Sound and SpringQuaternion.
// Not the game's code: each part does only what the plug-in's calls need.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class PrefabRef
{
    public GameObject Prefab;
}

public class RarityPreset : ScriptableObject
{
    public float chance;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new();
    public RarityPreset rarityPreset;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemySetup> enemiesDifficulty1 = new() { GameContent.Gnome };
    public List<EnemySetup> enemiesDifficulty2 = new();
    public List<EnemySetup> enemiesDifficulty3 = new();
    public List<EnemyParent> enemiesSpawned = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        // REPOLib's part: enemies registered before this level join its lists.
        REPOLib.Modules.Enemies.AddTo(this);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    private void Awake() => Instance = this;

    /// <summary>
    /// A solid box of the level; a walkable one's top joins the navmesh.
    /// </summary>
    public static GameObject AddBox(string name, Vector3 center, Vector3 size, bool walkable)
    {
        GameObject box = new(name);
        box.transform.position = center;
        box.AddComponent<BoxCollider>().size = size;
        if (walkable) NavMesh.AddWalkable(new Bounds(center, size));
        return box;
    }

    public PlayerAvatar PlayerSpawn(string name, Vector3 position)
    {
        GameObject player = new(name);
        player.transform.position = position;
        player.AddComponent<PlayerHealth>();
        player.AddComponent<PlayerAvatar>().playerName = name;
        if (!PlayerController.instance)
        {
            player.AddComponent<Rigidbody>().isKinematic = true;
            player.AddComponent<PlayerController>();
        }
        return player.GetComponent<PlayerAvatar>();
    }

    /// <summary>
    /// Brings in each of the setup's spawn objects at the point and spawns it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<EnemyParent> EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        List<EnemyParent> spawned = new();
        foreach (PrefabRef prefab in enemySetup.spawnObjects)
        {
            EnemyParent parent = Instantiate(prefab.Prefab, position, Quaternion.identity).GetComponent<EnemyParent>();
            EnemyDirector.instance.enemiesSpawned.Add(parent);
            parent.Spawn();
            spawned.Add(parent);
        }
        return spawned;
    }
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName;
    public string enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin = 120f;
    public float SpawnedTimeMax = 240f;
    public float DespawnedTimeMin = 60f;
    public float DespawnedTimeMax = 120f;
    public GameObject EnableObject;
    public Enemy Enemy;
    public bool Spawned;

    private float timer;

    private void Update()
    {
        if ((timer -= Time.deltaTime) > 0f) return;
        // The spawned time ends in the enemy's despawn; the despawned time in a respawn.
        if (Spawned) Enemy.CurrentState = EnemyState.Despawn;
        else Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        Spawned = true;
        timer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        EnableObject.SetActive(true);
        Enemy.GetComponent<EnemyStateSpawn>().OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Spawned = false;
        timer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        EnableObject.SetActive(false);
    }
}

public enum EnemyState { Spawn, Despawn }

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState = EnemyState.Spawn;
    public EnemyParent EnemyParent;
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyGrounded Grounded;
    public EnemyJump Jump;

    private float stunned;

    public bool HasGrounded => Grounded;

    public bool HasJump => Jump;

    public bool IsStunned() => stunned > 0f;

    /// <summary>
    /// The host's stun, as from a hit or a thrown object.
    /// </summary>
    public void Stun(float time) => stunned = time;

    private void Update() => stunned -= Time.deltaTime;
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float speed = 2f;

    private Vector3 destination;
    private bool hasPath;
    private float overrideSpeed, overrideTimer, stopped;

    public Vector3 AgentVelocity { get; private set; }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideTimer = time;
    }

    /// <summary>
    /// Walks to the nearest walkable point within 2 m of the target; with none, nothing changes.
    /// </summary>
    public void SetDestination(Vector3 target)
    {
        if (!NavMesh.SamplePosition(target, out NavMeshHit hit, 2f, NavMesh.AllAreas)) return;
        destination = hit.position;
        hasPath = true;
    }

    public bool HasPath() => hasPath;

    public void ResetPath() => hasPath = false;

    public void Stop(float time) => stopped = time;

    public void Warp(Vector3 position) => transform.position = position;

    private void Update()
    {
        overrideTimer -= Time.deltaTime;
        Vector3 from = transform.position;
        if ((stopped -= Time.deltaTime) <= 0f && hasPath)
        {
            transform.position = Vector3.MoveTowards(from, destination, (overrideTimer > 0f ? overrideSpeed : speed) * Time.deltaTime);
            hasPath = Vector3.Distance(transform.position, destination) > 0.01f;
        }
        AgentVelocity = (transform.position - from) / Time.deltaTime;
    }
}

/// <summary>
/// The enemy's physical body: follows the agent, or moves freely while following is disabled.
/// </summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public Enemy enemy;
    public float customGravity;
    public bool grabbed;
    public float rotationSpeedIdle;
    public float rotationSpeedChase;
    public UnityEvent onGrabbed = new();

    private float followSpeed = 10f;
    private float overrideSpeed, overrideTimer, disabled;

    public void OverrideFollowPosition(float time, float speed, float lerp = -1f)
    {
        overrideTimer = time;
        overrideSpeed = speed;
    }

    public void DisableFollowPosition(float time, float resetSpeed)
    {
        disabled = time;
        followSpeed = resetSpeed;
    }

    /// <summary>
    /// The jump's sound and effects, which the stand-in does not show.
    /// </summary>
    public void JumpImpulse() { }

    private void Update()
    {
        overrideTimer -= Time.deltaTime;
        rb.isKinematic = (disabled -= Time.deltaTime) <= 0f;
        if (!rb.isKinematic) return;
        Vector3 next = Vector3.MoveTowards(transform.position, enemy.transform.position, (overrideTimer > 0f ? overrideSpeed : followSpeed) * Time.deltaTime);
        rb.linearVelocity = (next - transform.position) / Time.deltaTime;
        rb.touching = true;
        transform.SetPositionAndRotation(next, enemy.transform.rotation);
    }
}

public class EnemyGrounded : MonoBehaviour
{
    public bool grounded;

    private float disabled;

    public void GroundedDisable(float time)
    {
        disabled = time;
        grounded = false;
    }

    private void Update() => grounded = (disabled -= Time.deltaTime) <= 0f && GetComponent<Enemy>().Rigidbody.rb.touching;
}

public class EnemyJump : MonoBehaviour
{
    public bool jumping;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public bool spawnValuable = true;
    public bool impactHurt;
    public int impactLightDamage;
    public int impactMediumDamage;
    public int impactHeavyDamage;
    public Transform meshParent;
    public Vector3 hurtDirection;
    public List<Material> instancedMaterials = new();
    public UnityEvent onHurt = new();
    public UnityEvent onDeathStart = new();
    public UnityEvent onDeath = new();
    public UnityEvent onObjectHurt = new();

    private void Awake() => healthCurrent = health;

    public void Hurt(int damage, Vector3 direction)
    {
        if (dead) return;
        hurtDirection = direction;
        if ((healthCurrent -= damage) > 0)
        {
            onHurt.Invoke();
            return;
        }
        dead = true;
        onDeathStart.Invoke();
        onDeath.Invoke();
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new();
}

public class EnemyVision : MonoBehaviour
{
    public UnityEvent onVisionTriggered = new();
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public UnityEvent onInvestigateTriggered = new();
    public bool OnlyEvent;
    public Vector3 onInvestigateTriggeredPosition;

    public void Set(Vector3 position)
    {
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggered.Invoke();
    }
}

public class EnemyGnome : MonoBehaviour
{
    public Sound soundHurt;
    public Sound soundDeath;
    public Sound soundImpactLight;
}

public class PlayerAvatar : MonoBehaviour
{
    internal static readonly List<PlayerAvatar> players = new();

    public string playerName;
    public bool isDisabled;
    public PlayerHealth playerHealth;

    private void Awake()
    {
        playerHealth = GetComponent<PlayerHealth>();
        players.Add(this);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1) => health = Mathf.Max(0, health - damage);
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public Rigidbody rb;
    public float JumpForce = 5f;
    public float CustomGravity;

    private void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
    }
}

public class PlayerTumble : MonoBehaviour { }

[Serializable]
public class Sound
{
    public AudioClip[] Sounds;
    public float Volume = 1f;

    public void Play(Vector3 position, float volumeMultiplier = 1f) => AudioSource.PlayClipAtPoint(Sounds[Random.Range(0, Sounds.Length)], position, Volume * volumeMultiplier);
}

[Serializable]
public class SpringQuaternion
{
    public float damping;
    public float speed;
    internal Quaternion? current;
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender is { IsMasterClient: true };

    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.players.Where(p => p).ToList();

    public static void EnemySpawn(Enemy enemy) => enemy.CurrentState = EnemyState.Spawn;

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObjectHinge");

    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent) : -1;

    public static Quaternion SpringQuaternionGet(SpringQuaternion spring, Quaternion target)
    {
        spring.current = spring.current is Quaternion q ? Quaternion.Lerp(q, target, spring.speed * Time.deltaTime) : target;
        return spring.current.Value;
    }

    /// <summary>
    /// A noise: every spawned enemy within range investigates it.
    /// </summary>
    public static void EnemyInvestigate(Vector3 position, float range)
    {
        foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned.Where(p => p && p.Spawned))
        {
            if (Vector3.Distance(parent.Enemy.transform.position, position) <= range) parent.Enemy.GetComponent<EnemyStateInvestigate>().Set(position);
        }
    }
}

/// <summary>
/// The game's own Gnome, built once: five gnome entries in a tier 1 setup, its prefab kept under
/// an inactive holder so that it never wakes.
/// </summary>
internal static class GameContent
{
    private static EnemySetup gnome;

    public static EnemySetup Gnome => gnome ? gnome : gnome = MakeGnome();

    private static EnemySetup MakeGnome()
    {
        GameObject holder = new("Game Content");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        Shader shader = new("Game/Enemy", ("_ColorOverlay", ShaderPropertyType.Color), ("_ColorOverlayAmount", ShaderPropertyType.Float),
            ("_AlbedoTexture", ShaderPropertyType.Texture), ("_AlbedoColor", ShaderPropertyType.Color), ("_NormalTexture", ShaderPropertyType.Texture),
            ("_NormalStrength", ShaderPropertyType.Float), ("_EmissionTexture", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color),
            ("_Smoothness", ShaderPropertyType.Float), ("_Metallic", ShaderPropertyType.Float));

        GameObject prefab = Child(holder, "Enemy - Gnome");
        EnemyParent parent = prefab.AddComponent<EnemyParent>();
        parent.enemyName = "Gnome";
        parent.EnableObject = Child(prefab, "Enable");
        GameObject enemyObject = Child(parent.EnableObject, "Enemy");
        Enemy enemy = parent.Enemy = enemyObject.AddComponent<Enemy>();
        enemy.EnemyParent = parent;
        enemy.NavMeshAgent = enemyObject.AddComponent<EnemyNavMeshAgent>();
        enemy.Grounded = enemyObject.AddComponent<EnemyGrounded>();
        enemyObject.AddComponent<EnemyStateSpawn>();
        enemyObject.AddComponent<EnemyStateInvestigate>();
        enemyObject.AddComponent<EnemyVision>();
        enemyObject.AddComponent<EnemyHealth>();
        enemyObject.AddComponent<PhotonView>();
        EnemyGnome behaviour = enemyObject.AddComponent<EnemyGnome>();
        behaviour.soundHurt = Sound("Gnome Hurt");
        behaviour.soundDeath = Sound("Gnome Death");
        behaviour.soundImpactLight = Sound("Gnome Impact Light");

        GameObject visuals = Child(enemyObject, "Visuals");
        visuals.AddComponent<Animator>();
        visuals.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader) { name = "Gnome" };
        visuals.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "Sound Effects" };
        visuals.AddComponent<Light>();
        visuals.AddComponent<ParticleSystem>();
        visuals.AddComponent<ParticleSystemRenderer>();

        GameObject body = Child(parent.EnableObject, "Rigidbody");
        body.layer = LayerMask.NameToLayer("Enemy");
        EnemyRigidbody rigidbody = enemy.Rigidbody = body.AddComponent<EnemyRigidbody>();
        rigidbody.rb = body.AddComponent<Rigidbody>();
        rigidbody.enemy = enemy;
        CapsuleCollider collider = body.AddComponent<CapsuleCollider>();
        collider.center = new Vector3(0f, 0.35f, 0f);
        collider.radius = 0.2f;
        collider.height = 0.7f;

        EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = "Enemy - Gnome";
        setup.spawnObjects = Enumerable.Range(0, 5).Select(_ => new PrefabRef { Prefab = prefab }).ToList();
        setup.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
        setup.rarityPreset.chance = 50f;
        Object.DontDestroyOnLoad(setup);
        return setup;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static Sound Sound(string name) => new() { Sounds = new[] { AudioClip.Create(name, 2400, 1, 24000, false) } };
}
