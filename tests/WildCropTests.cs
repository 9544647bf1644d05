/*
 * Checks the eight saplings the Cultivator gains from wild crops. A bush costs five of its harvest
 * and grows into a persistent copy of the wild bush that starts picked. A herb costs one and
 * yields three. Each stage view ends in the wild model with its scale and rotation cancelled. A
 * bush's placement ghost shows its grown view, while other pieces keep the usual ghost. The
 * CultivatorPlants and HerbsRegrow settings are toggled through the fixture, which restores them,
 * so the default values checked first hold at the start of every test.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static ForagersGarden.Tests.GameFixture;

namespace ForagersGarden.Tests
{
    [Collection("game")]
    public sealed class WildCropTests
    {
        private readonly GameFixture _game;

        public WildCropTests(GameFixture game)
        {
            _game = game;
        }

        [Fact]
        public void PluginStartsWithItsSettingsAndBuildsItsPieces()
        {
            Assert.False(_game.Setting("HerbsRegrow").Value);
            Assert.True(_game.Setting("CultivatorPlants").Value && _game.Setting("Beehives").Value && _game.Setting("DecorTrees").Value);
            // Eight saplings on the Cultivator, three hives on the Hammer, and three recipes the
            // local player already knows.
            Assert.Equal(8, Pieces("Cultivator").Count(p => p.name.StartsWith("sapling_sac_")));
            Assert.Equal(3, Pieces("Hammer").Count(p => p.name.StartsWith("sac_hive_")));
            Assert.Equal(3, Player.m_localPlayer.m_knownRecipes.Count);
        }

        [Fact]
        public void BushSaplingGrowsIntoAPersistentPickedCopyOfTheWildBush()
        {
            GameObject sapling = Prefab("sapling_sac_bush_raspberry");
            Piece piece = sapling.GetComponent<Piece>();
            Assert.Equal("Raspberries (bush)", piece.m_name);
            Assert.Equal("5 Raspberries", Cost(piece.m_resources));

            // Single requires the sapling to grow into exactly one prefab.
            GameObject crop = sapling.GetComponent<Plant>().m_grownPrefabs.Single();
            Pickable pick = crop.GetComponent<Pickable>(), wild = Prefab("RaspberryBush").GetComponent<Pickable>();
            Assert.True(crop.GetComponent<ZNetView>().m_persistent);
            // The crop drops the same item and amount as the wild bush. It starts picked, with no
            // initial respawn, where the wild bush starts unpicked.
            Assert.Same(wild.m_itemPrefab, pick.m_itemPrefab);
            Assert.Equal(wild.m_amount, pick.m_amount);
            Assert.True(pick.m_defaultPicked);
            Assert.Equal(0f, pick.m_respawnTimeInitMax);
            Assert.False(wild.m_defaultPicked);
        }

        [Fact]
        public void HerbSaplingCostsOneAndYieldsThree()
        {
            GameObject sapling = Prefab("sapling_sac_wild_dandelion");
            Assert.Equal("1 Dandelion", Cost(sapling.GetComponent<Piece>().m_resources));
            Pickable pick = sapling.GetComponent<Plant>().m_grownPrefabs[0].GetComponent<Pickable>();
            // Planting one Dandelion yields three on picking, and the herb is not picked at the
            // start.
            Assert.Equal(3, pick.m_amount);
            Assert.False(pick.m_defaultPicked);
        }

        [Fact]
        public void EachStageViewEndsInTheWildModelWithItsScaleAndRotationUndone()
        {
            Plant plant = Prefab("sapling_sac_bush_raspberry").GetComponent<Plant>();
            // Healthy and unhealthy views, both while growing and when grown, are all checked.
            foreach (GameObject view in new[] { plant.m_healthy, plant.m_unhealthy, plant.m_healthyGrown, plant.m_unhealthyGrown })
            {
                // The last child holds the wild model, and the first child is kept inactive.
                Transform model = view.transform.GetChild(view.transform.childCount - 1);
                // A world scale of 1.2 and an identity rotation, both to three places, show that
                // the parents' scale and rotation are cancelled on the model.
                Assert.Equal(1.2f, model.lossyScale.x, 3);
                Assert.Equal(1f, model.rotation.w, 3);
                Assert.False(view.transform.GetChild(0).gameObject.activeSelf);
                Assert.False(model.Find("berries").gameObject.activeSelf);
                // The model carries no script and no collider, counting inactive children as well,
                // and its berries child is hidden.
                Assert.Empty(model.GetComponentsInChildren<MonoBehaviour>(true));
                Assert.Empty(model.GetComponentsInChildren<Collider>(true));
            }
        }

        [Fact]
        public void CultivatorPlantsOffTakesTheSaplingsOffAndOnPutsThemBack()
        {
            GameObject sapling = Prefab("sapling_sac_wild_thistle");
            _game.With("CultivatorPlants", false, () =>
            {
                Assert.DoesNotContain(sapling, Pieces("Cultivator"));
                Assert.DoesNotContain(sapling, Player.m_localPlayer.m_availablePieces);
            });
            // After With restores the setting, the thistle is back on both the tool's table and
            // the player's available pieces.
            Assert.Contains(sapling, Pieces("Cultivator"));
            Assert.Contains(sapling, Player.m_localPlayer.m_availablePieces);
        }

        [Fact]
        public void HerbsRegrowGivesTheHerbTheWildRespawnAndHiddenPart()
        {
            GameObject crop = Prefab("sapling_sac_wild_fiddlehead").GetComponent<Plant>().m_grownPrefabs[0];
            Pickable pick = crop.GetComponent<Pickable>();
            // With regrowth off, the herb has no respawn time and nothing to hide.
            Assert.Equal(0f, pick.m_respawnTimeMinutes);
            Assert.Null(pick.m_hideWhenPicked);
            _game.With("HerbsRegrow", true, () =>
            {
                // Turned on, the herb copies the wild fiddlehead's respawn time and hides the crop
                // object itself when picked.
                Assert.Equal(Prefab("Pickable_Fiddlehead").GetComponent<Pickable>().m_respawnTimeMinutes, pick.m_respawnTimeMinutes);
                Assert.Same(crop, pick.m_hideWhenPicked);
            });
            // The values are cleared again once With restores the setting.
            Assert.Equal(0f, pick.m_respawnTimeMinutes);
            Assert.Null(pick.m_hideWhenPicked);
        }

        [Fact]
        public void BushGhostShowsTheGrownViewWithItsHarvestAndNoShadows()
        {
            // SetSelectedPiece returns the placement ghost built for the piece.
            GameObject ghost = Player.m_localPlayer.SetSelectedPiece(Prefab("sapling_sac_bush_cloudberry"));
            Transform grown = ghost.transform.Find("healthy_grown");
            // The bush ghost shows healthy_grown instead of healthy. Its berries are active, no
            // renderer casts shadows, and every child sits on the ghost's layer.
            Assert.False(ghost.transform.Find("healthy").gameObject.activeSelf);
            Assert.True(grown.gameObject.activeSelf);
            Assert.True(grown.GetComponentsInChildren<Transform>(true).Single(t => t.name == "berries").gameObject.activeSelf);
            Assert.All(grown.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(ShadowCastingMode.Off, r.shadowCastingMode));
            Assert.All(grown.GetComponentsInChildren<Transform>(true), t => Assert.Equal(ghost.layer, t.gameObject.layer));
        }

        [Fact]
        public void OtherPiecesKeepTheirGhost()
        {
            // The vanilla carrot sapling keeps its healthy view shown and its shadows on.
            GameObject ghost = Player.m_localPlayer.SetSelectedPiece(Prefab("sapling_carrot"));
            Assert.True(ghost.transform.Find("healthy").gameObject.activeSelf);
            Assert.False(ghost.transform.Find("healthy_grown").gameObject.activeSelf);
            Assert.All(ghost.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(ShadowCastingMode.On, r.shadowCastingMode));
        }
    }
}
