/*
 * Loads meshes, textures and audio from resources embedded in the assembly, converts each from its
 * raw bytes into a Unity object on first request, and caches it by name. Each public loader checks
 * its cache first, rebuilds an entry whose Unity object has been destroyed, and reads its bytes
 * through Embedded. Created objects are flagged so that unused-asset unloading leaves them alive.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SCP1507;

// Embedded meshes, textures and sounds, built once and reused for every instance.
internal static class Assets1507
{
    private const int SoundRate = 24000;

    private static readonly Dictionary<string, AudioClip> sounds = new();

    private static readonly Dictionary<string, Texture2D> textures = new();

    private static readonly Dictionary<string, Mesh> meshes = new();

    /// <summary>
    /// The resource name is the namespace prefix plus the given name. A missing resource throws
    /// instead of returning null, so callers must expect the exception.
    /// </summary>
    private static byte[] Embedded(string name)
    {
        using Stream stream = typeof(Assets1507).Assembly.GetManifestResourceStream($"SCP1507.{name}") ?? throw new FileNotFoundException($"Embedded resource missing: {name}");
        using MemoryStream buffer = new();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    public static Mesh Mesh(string name)
    {
        if (meshes.TryGetValue(name, out Mesh mesh) && mesh) return mesh;
        byte[] data = Embedded($"{name}.mesh");

        // The layout is the vertex count, the index count, then all positions, all normals, all
        // UVs and the triangle indices, read in the machine's byte order. For 3 vertices and 3
        // indices the data is 8 + 36 + 36 + 24 + 12 = 116 bytes, and o ends at 116.
        int vertices = System.BitConverter.ToInt32(data, 0);
        int triangles = System.BitConverter.ToInt32(data, 4);
        int o = 8;
        Vector3[] verts = new Vector3[vertices];
        for (int i = 0; i < vertices; i++, o += 12) verts[i] = new Vector3(F(data, o), F(data, o + 4), F(data, o + 8));
        Vector3[] normals = new Vector3[vertices];
        for (int i = 0; i < vertices; i++, o += 12) normals[i] = new Vector3(F(data, o), F(data, o + 4), F(data, o + 8));
        Vector2[] uvs = new Vector2[vertices];
        for (int i = 0; i < vertices; i++, o += 8) uvs[i] = new Vector2(F(data, o), F(data, o + 4));
        int[] tris = new int[triangles];
        for (int i = 0; i < triangles; i++, o += 4) tris[i] = System.BitConverter.ToInt32(data, o);
        mesh = new Mesh
        {
            name = $"SCP-1507 {name}",
            vertices = verts,
            normals = normals,
            uv = uvs,
            triangles = tris
        };
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        meshes[name] = mesh;
        return mesh;
    }

    private static float F(byte[] b, int o) => System.BitConverter.ToSingle(b, o);

    public static Texture2D Texture(string name, bool linear = false)
    {
        if (textures.TryGetValue(name, out Texture2D texture) && texture) return texture;
        // The 2x2 size is a placeholder that LoadImage replaces with the PNG's own size. Callers
        // pass linear for normal maps.
        texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = $"SCP-1507 {name}",
            wrapMode = TextureWrapMode.Repeat
        };
        texture.LoadImage(Embedded($"{name}.png"));
        texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        textures[name] = texture;
        return texture;
    }

    public static AudioClip Sound(string name)
    {
        if (sounds.TryGetValue(name, out AudioClip clip) && clip) return clip;
        byte[] data = Embedded($"{name}.pcm");
        // The data is mono signed 16-bit PCM, two bytes per sample. Dividing by 32768 maps
        // -32768..32767 into -1 to just under 1. At 24000 Hz, 48000 bytes give 24000 samples,
        // which is one second.
        float[] samples = new float[data.Length / 2];
        for (int i = 0; i < samples.Length; i++) samples[i] = System.BitConverter.ToInt16(data, i * 2) / 32768f;
        clip = AudioClip.Create($"SCP-1507 {name}", samples.Length, 1, SoundRate, false);
        clip.SetData(samples, 0);
        clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        sounds[name] = clip;
        return clip;
    }

    /// <summary>
    /// The integer Range excludes its upper bound, so this picks honk1 to honk4.
    /// </summary>
    public static AudioClip Honk() => Sound($"honk{Random.Range(1, 5)}");
}
