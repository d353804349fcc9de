/*
 * Spawns a burst of physics pieces from a body and removes each one after a fixed lifetime. Burst
 * creates the pieces with colliders, rigidbodies and starting velocities, and attaches a Gibs
 * component to each. That component's Update then ages its piece, shrinks it over the last second
 * and destroys it.
 */
using UnityEngine;

namespace SCP1507;

// One random set of gib meshes thrown out from the body; the pieces keep the body's
// material, fly apart and shrink away before they are removed.
internal class Gibs : MonoBehaviour
{
    private const float Life = 6f;

    private const float ShrinkTime = 1f;

    private static readonly string[][] Sets = {
        new[] { "gibA_1", "gibA_2", "gibA_3" },
        new[] { "gibB_1", "gibB_2", "gibB_3" },
        new[] { "gibC_1", "gibC_2" }
    };

    private float age;

    private Vector3 scale;

    public static void Burst(Transform body, Material material, Vector3 direction)
    {
        if (!body) return;
        // A near-zero direction (length under 0.1) is replaced by a random one. Its y is then
        // clamped to zero or more, so pieces are never thrown downward.
        if (direction.sqrMagnitude < 0.01f) direction = Random.insideUnitSphere;
        direction.y = Mathf.Max(0f, direction.y);
        direction.Normalize();
        int layer = LayerMask.NameToLayer("Default");
        if (material)
        {
            // A copy is used so that turning off the colour overlay leaves the caller's material
            // alone. The copy is destroyed after the pieces' full lifetime of 7 seconds.
            material = new Material(material);
            if (material.HasProperty("_ColorOverlayAmount")) material.SetFloat("_ColorOverlayAmount", 0f);
            Object.Destroy(material, Life + ShrinkTime);
        }
        foreach (string name in Sets[Random.Range(0, Sets.Length)])
        {
            Mesh mesh;
            // A mesh that fails to load is skipped instead of stopping the burst.
            try { mesh = Assets1507.Mesh(name); } catch { continue; }
            GameObject gib = new GameObject("SCP-1507 " + name) { layer = layer };
            gib.transform.SetPositionAndRotation(body.position, body.rotation);
            gib.transform.localScale = body.lossyScale;
            gib.AddComponent<MeshFilter>().sharedMesh = mesh;
            gib.AddComponent<MeshRenderer>().sharedMaterial = material;
            MeshCollider collider = gib.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;
            // Unity requires a MeshCollider to be convex when it sits on a non-kinematic
            // rigidbody.
            collider.convex = true;
            Rigidbody rigidbody = gib.AddComponent<Rigidbody>();
            rigidbody.mass = 0.15f;
            rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Outward points from the body's mid-height to the piece's mesh centre. This spreads
            // the pieces apart on top of the shared direction and the upward push.
            Vector3 outward = gib.transform.TransformPoint(mesh.bounds.center) - (body.position + Vector3.up * body.lossyScale.y * 0.5f);
            rigidbody.linearVelocity = direction * Random.Range(2f, 3.5f)
                + outward.normalized * Random.Range(1f, 2.5f)
                + Vector3.up * Random.Range(1.5f, 3f);
            rigidbody.angularVelocity = Random.insideUnitSphere * 12f;
            gib.AddComponent<Gibs>().scale = gib.transform.localScale;
        }
    }

    private void Update()
    {
        age += Time.deltaTime;
        float left = Life - age;
        if (left <= 0f)
        {
            Destroy(gameObject);
            return;
        }
        // Scale falls linearly over the last second: at age 5.5 the piece is at half size, and at
        // age 6 it is destroyed.
        if (left < ShrinkTime) transform.localScale = scale * (left / ShrinkTime);
    }
}
