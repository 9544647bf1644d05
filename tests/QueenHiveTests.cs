/*
 * Checks the hive variants the plug-in adds. Each cloned hive yields its own material and is built
 * with its own queen. That queen is crafted at the workbench from a vanilla QueenBee plus ten of
 * the material. The tests also turn the Beehives setting off through the shared fixture and check
 * that hives and recipes leave and come back. They check that a database copied from one lacking
 * the plug-in's items gets them back, and that the queen icon and the hive clone are tinted while
 * the vanilla ones are not.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static ForagersGarden.Tests.GameFixture;

namespace ForagersGarden.Tests
{
    /// <summary>
    /// Runs on the one started game shared by the collection, so any setting a test changes is
    /// changed through With, which puts it back.
    /// </summary>
    [Collection("game")]
    public sealed class QueenHiveTests
    {
        private readonly GameFixture _game;

        public QueenHiveTests(GameFixture game)
        {
            _game = game;
        }

        [Fact]
        public void EachHiveMakesItsMaterialAndCostsItsOwnQueen()
        {
            // Cost writes each requirement as amount and item name, adding "returned" when it is
            // recovered on removal, so the vanilla hive now takes a plain QueenBee.
            Assert.Equal("10 Wood returned, 1 QueenBee returned", Cost(Prefab("piece_beehive").GetComponent<Piece>().m_resources));
            Assert.Equal("Queen Bee", Item<ItemDrop>("QueenBee").m_itemData.m_shared.m_name);
            // Each pair gives a hive id and the item that hive produces and its queen costs. For
            // example, "jelly" gives sac_hive_jelly, which makes RoyalJelly, and sac_queen_jelly,
            // which costs 10 RoyalJelly.
            foreach ((string id, string material) in new[] { ("ice", "Ice"), ("jelly", "RoyalJelly"), ("crystal", "Crystal") })
            {
                GameObject hive = Prefab("sac_hive_" + id);
                Assert.Same(Item<ItemDrop>(material), hive.GetComponent<Beehive>().m_honeyItem);
                Assert.Equal("10 Wood returned, 1 sac_queen_" + id + " returned", Cost(hive.GetComponent<Piece>().m_resources));

                // Single fails if no recipe, or more than one, makes this queen.
                Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == Item<ItemDrop>("sac_queen_" + id));
                Assert.Equal("1 QueenBee, 10 " + material, Cost(recipe.m_resources));
                Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
            }
        }

        [Fact]
        public void BeehivesOffRemovesHivesAndRecipesAndOnBringsTheSameBack()
        {
            // Snapshot taken before the toggle, so the final check proves that turning the setting
            // on restores the same recipes in the same order.
            Recipe[] recipes = ObjectDB.instance.m_recipes.ToArray();
            GameObject hive = Prefab("sac_hive_crystal");
            _game.With("Beehives", false, () =>
            {
                Assert.DoesNotContain(hive, Pieces("Hammer"));
                // Empty, not just missing the queens, because the three queen recipes are the only
                // ones this game's database holds.
                Assert.Empty(ObjectDB.instance.m_recipes);
                Assert.Empty(Player.m_localPlayer.m_knownRecipes);
            });
            // After With restores the setting, the hive is back among the player's available
            // pieces as well as on the table.
            Assert.Contains(hive, Player.m_localPlayer.m_availablePieces);
            Assert.Equal(recipes, ObjectDB.instance.m_recipes);
        }

        [Fact]
        public void ADbCopiedFromOneWithoutTheQueensGetsThemAgain()
        {
            // Both databases start inactive, so their Awake does not run. Only vanilla is filled,
            // with every item whose name lacks the sac_ prefix.
            ObjectDB vanilla = Inactive<ObjectDB>(), copy = Inactive<ObjectDB>();
            vanilla.m_items.AddRange(ObjectDB.instance.m_items.Where(i => !i.name.StartsWith("sac_")));
            // Copying must add the queens back and leave the copy with recipes equal to the live
            // database's.
            copy.CopyOtherDB(vanilla);
            Assert.NotNull(copy.GetItemPrefab("sac_queen_jelly"));
            Assert.Equal(ObjectDB.instance.m_recipes, copy.m_recipes);
        }

        [Fact]
        public void QueenIconIsTintedAsTintPixelsSays()
        {
            // Icon pixel (100, 255, 255) has full shade; the royal jelly tint has red 1.0.
            Sprite icon = Item<ItemDrop>("sac_queen_jelly").m_itemData.m_shared.m_icons.Single();
            // Pixel reads the first pixel of the icon texture, which must be a readable Texture2D.
            Color32 px = Pixel(icon.texture);
            Assert.Equal(239, px.r);
            Assert.Equal(255, px.a);
            // The vanilla queen's icon keeps its red of 100, so tinting the jelly queen left that
            // texture unchanged.
            Assert.Equal(100, Pixel(Item<ItemDrop>("QueenBee").m_itemData.m_shared.m_icons[0].texture).r);
        }

        [Fact]
        public void HiveCloneIsTintedAndTheVanillaHiveIsNot()
        {
            // Both hives are found through their "hive" child. The clone must hold its own
            // material object, and only the clone's texture differs in red.
            Renderer vanilla = Prefab("piece_beehive").transform.Find("hive").GetComponent<Renderer>();
            Renderer clone = Prefab("sac_hive_ice").transform.Find("hive").GetComponent<Renderer>();
            Assert.NotSame(vanilla.sharedMaterials[0], clone.sharedMaterials[0]);
            Assert.Equal(180, Pixel(vanilla.sharedMaterials[0].mainTexture).r);
            Assert.NotEqual(180, Pixel(clone.sharedMaterials[0].mainTexture).r);

            Transform bees = Prefab("sac_hive_ice").transform.Find("bees");
            // The clone's bees start white, and their texture differs in red from what the check
            // expects. The vanilla bees keep a start colour that is not white.
            Assert.Equal(Color.white, bees.GetComponent<ParticleSystem>().main.startColor.color);
            Assert.NotEqual(250, Pixel(bees.GetComponent<Renderer>().sharedMaterials[0].mainTexture).r);
            Assert.NotEqual(Color.white, Prefab("piece_beehive").transform.Find("bees").GetComponent<ParticleSystem>().main.startColor.color);
        }
    }
}
