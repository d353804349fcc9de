/*
 * Checks that embedded meshes are cached by name and rebuilt once destroyed, that textures and
 * honks load, and that a gib burst still works when a mesh is missing. The second test uses
 * reflection to point the first mesh of every gib set at a name with no embedded mesh. It restores
 * the original names before asserting, then expects only the loadable gibs to fly and to be gone
 * after about seven seconds.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace SCP1507.Tests;

public class AssetsTests
{
    [Fact]
    public void EmbeddedArtLoadsOnceAndIsRebuiltWhenDestroyed()
    {
        Mesh mesh = Assets1507.Mesh("flamingo");
        Assert.Equal(4, mesh.vertices.Length);
        Assert.Equal(12, mesh.triangles.Length);
        // A second request returning the same instance shows the mesh is cached rather than
        // rebuilt on every call.
        Assert.Same(mesh, Assets1507.Mesh("flamingo"));
        Object.DestroyImmediate(mesh);
        // A cache that kept handing out the destroyed mesh would fail here, so a destroyed entry
        // must be detected and rebuilt.
        Assert.NotSame(mesh, Assets1507.Mesh("flamingo"));

        Assert.Equal(1, Assets1507.Texture("SCP1507_Alpha").width);
        AudioClip honk = Assets1507.Honk();
        Assert.Matches("^SCP-1507 honk[1-4]$", honk.name);
        Assert.Equal(0.1f, honk.length, 3);
        // The second test relies on this name having no embedded mesh.
        Assert.Throws<FileNotFoundException>(() => Assets1507.Mesh("gibD_1"));
    }

    [Fact]
    public void AMissingGibMeshIsSkippedAndTheRestOfTheSetFlies()
    {
        Host.Level();
        string[][] sets = (string[][])typeof(Gibs).GetField("Sets", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        string[] firsts = sets.Select(set => set[0]).ToArray();
        try
        {
            foreach (string[] set in sets) set[0] = "gibD_1";
            Gibs.Burst(new GameObject("Body").transform, null, Vector3.up);
        }
        finally
        {
            // Sets is static and shared by every test, so the names are restored in finally even
            // if the burst throws.
            for (int i = 0; i < sets.Length; i++) sets[i][0] = firsts[i];
        }

        Gibs[] gibs = Object.FindObjectsOfType<Gibs>();
        Assert.Contains(gibs.Length, new[] { 1, 2 });
        Assert.DoesNotContain(gibs, gib => gib.name.Contains("gibD"));
        Engine.Run(7.1f);
        Assert.Empty(Object.FindObjectsOfType<Gibs>());
    }
}
