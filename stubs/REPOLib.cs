// Stand-in for REPOLib, the library through which plug-ins add enemies to the game: it puts a
// registered enemy's setup, with its spawn objects, into the director's list for its tier, now
// and on every later level.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        // Set in the editor, or by reflection from code.
#pragma warning disable CS0649
        private EnemySetup _setup;
        private List<GameObject> _spawnObjects;
#pragma warning restore CS0649

        public EnemySetup Setup => _setup;

        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        private static readonly List<EnemySetup> registered = new();

        public static void RegisterEnemy(Objects.Sdk.EnemyContent content)
        {
            EnemySetup setup = content.Setup;
            setup.spawnObjects = content.SpawnObjects.Select(prefab => new PrefabRef { Prefab = prefab }).ToList();
            registered.Add(setup);
            if (EnemyDirector.instance) AddTo(EnemyDirector.instance, setup);
        }

        internal static void AddTo(EnemyDirector director)
        {
            foreach (EnemySetup setup in registered) AddTo(director, setup);
        }

        private static void AddTo(EnemyDirector director, EnemySetup setup)
        {
            EnemyParent.Difficulty tier = setup.spawnObjects[0].Prefab.GetComponent<EnemyParent>().difficulty;
            (tier == EnemyParent.Difficulty.Difficulty1 ? director.enemiesDifficulty1 : tier == EnemyParent.Difficulty.Difficulty2 ? director.enemiesDifficulty2 : director.enemiesDifficulty3).Add(setup);
        }
    }
}
