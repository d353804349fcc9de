/*
 * Checks that loading the plugin logs its line and pushes the configured health into a spawned
 * bird's EnemyHealth, with defaults written back to the cfg file. Also checks that RollPackSize
 * stays within one of GnomeGroup, clamped to 1 to 8. GnomeGroup is static, so it is restored in
 * finally.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SCP1507.Tests;

public class PluginTests
{
    [Fact]
    public void LoadTakesItsSettingsFromTheCfgFileIntoTheBuiltEnemy()
    {
        AI1507 bird = Host.Spawn(Host.Level(), Vector3.zero)[0];

        Assert.Contains("[Info   :  SCP-1507] SCP-1507 loaded.", Host.LoadLog);

        Assert.Equal(Host.ConfiguredHealth, bird.GetComponent<EnemyHealth>().health);
        // Integer division by 3: a health of 100 gives 33 impact-light damage.
        Assert.Equal(Host.ConfiguredHealth / 3, bird.GetComponent<EnemyHealth>().impactLightDamage);
        // Every setting is written back with its default, for the user to edit.
        string cfg = File.ReadAllText(Host.ConfigFile);
        Assert.Contains($"Health = {Host.ConfiguredHealth}", cfg);
        Assert.Contains("PeckDamage = 4", cfg);
        Assert.Contains("ZombieChance = 0.15", cfg);
    }

    [Fact]
    public void RollPackSizeStaysWithinOneOfTheGnomeGroupAndWithin1To8()
    {
        Host.Level();
        int group = Builder1507.GnomeGroup;
        try
        {
            // Each Gnome count is paired with the exact sizes it may roll: 1 cannot go down to 0,
            // and 8 cannot go up to 9.
            foreach ((int gnomes, int[] sizes) in new[] { (1, new[] { 1, 2 }), (5, new[] { 4, 5, 6 }), (8, new[] { 7, 8 }) })
            {
                Builder1507.GnomeGroup = gnomes;
                // 300 rolls are enough to see every allowed value; the distinct values are sorted
                // to compare as a set.
                int[] rolled = Enumerable.Range(0, 300).Select(_ => Plugin.RollPackSize()).Distinct().OrderBy(n => n).ToArray();
                Assert.Equal(sizes, rolled);
            }
        }
        finally
        {
            Builder1507.GnomeGroup = group;
        }
    }
}
