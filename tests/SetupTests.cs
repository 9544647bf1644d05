/*
 * Checks how the plug-in's built prefabs reach scenes and how its text is localized. A fresh,
 * empty scene must find every built prefab by name. A scene started later must receive the same
 * clones without the recipe count growing. The German check runs the Example program in its own
 * process, sets LANG, and reads its standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static ForagersGarden.Tests.GameFixture;

namespace ForagersGarden.Tests
{
    [Collection("game")]
    public sealed class LookupTests
    {
        /// <summary>
        /// Takes the fixture only so that xUnit starts the shared game before these tests run.
        /// </summary>
        public LookupTests(GameFixture game)
        {
        }

        [Fact]
        public void BuiltPrefabsAreFoundByHashWhereTheSceneLacksThem()
        {
            // This scene never ran Awake and has an empty prefab list, so each hit comes from the
            // plug-in's lookup: a sapling, a queen, a hive and a decor tree.
            ZNetScene empty = Inactive<ZNetScene>();
            foreach (string name in new[] { "sapling_sac_bush_raspberry", "sac_queen_ice", "sac_hive_ice", "sac_decor_oak_full" })
            {
                GameObject built = Prefab(name);
                Assert.NotNull(built);
                Assert.Same(built, empty.GetPrefab(name));
            }
            // A name that was never built still gives null.
            Assert.Null(empty.GetPrefab("no_such_prefab"));
        }

        [Fact]
        public void ALaterSceneIsServedTheSameClonesOnce()
        {
            ZNetScene first = ZNetScene.instance;
            // Filled with the first scene's prefabs minus the plug-in's before activation, because
            // SetActive(true) is what runs its Awake.
            ZNetScene later = Inactive<ZNetScene>();
            later.m_prefabs.AddRange(first.m_prefabs.Where(p => !p.name.Contains("sac_")));
            later.gameObject.SetActive(true);
            // Set back in case activating the later scene replaced the static instance the other
            // tests read.
            ZNetScene.instance = first;
            Assert.Equal(first.m_prefabs.OrderBy(p => p.name), later.m_prefabs.OrderBy(p => p.name));
            // Still three recipes, so serving the later scene did not register the queen recipes a
            // second time.
            Assert.Equal(3, ObjectDB.instance.m_recipes.Count);
        }
    }

    /// <summary>
    /// Outside the game collection, since it only reads another process's output.
    /// </summary>
    public sealed class LanguageTests
    {
        [Fact]
        public void GermanGivesTheGermanNamesAndDescriptions()
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll")) { RedirectStandardOutput = true };
            start.Environment["LANG"] = "de_DE.UTF-8";
            using (Process example = Process.Start(start))
            {
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                Assert.Contains("Eis-Bienenstock", output);
                // The plug-in's German names appear next to the untranslated vanilla names, such
                // as Queen Bee and Raspberries.
                Assert.Contains("Kristall-Bienenkönigin from 1 Queen Bee", output);
                Assert.Contains("Raspberries (Strauch)", output);
                Assert.Contains("Wächst auf bestelltem Boden und trägt immer wieder Raspberries. Braucht 5 Raspberries.", output);
            }
        }
    }
}
