/*
 * Checks the decorative trees the Cultivator gains. There are 48 pieces, with each tree offered in
 * small, half and full sizes. Each size is costed in the tree's seed, or in wood, and carries no
 * growing, breaking or physics component. Each has a model scaled from the source tree. The second
 * test turns DecorTrees off through the fixture and checks that the pieces leave both the table
 * and the player, and that the advanced menu hides. It then checks that both come back once the
 * setting is restored.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static ForagersGarden.Tests.GameFixture;

namespace ForagersGarden.Tests
{
    [Collection("game")]
    public sealed class TreeDecorTests
    {
        private readonly GameFixture _game;

        public TreeDecorTests(GameFixture game)
        {
            _game = game;
        }

        // An Ashlands tree costs five times as much, in wood.
        [Fact]
        public void EachTreeComesInThreeSizesCostedInItsSeed()
        {
            Assert.Equal(48, Pieces("Cultivator").Count(p => p.name.StartsWith("sac_decor_")));
            string[] sizes = { "small", "half", "full" };
            float[] scales = { 0.2f, 0.5f, 1f };
            // Each tuple gives a decor id, the tree it copies, the item it costs and a factor. The
            // cost is 2 * (s + 1) * factor, so oak costs 2, 4 and 6 Acorn and ash6 costs 10, 20
            // and 30 Wood.
            foreach ((string id, string tree, string seed, int factor) in new[] { ("oak", "Oak1", "Acorn", 1), ("ash6", "AshlandsTree6", "Wood", 5) })
            {
                for (int s = 0; s < 3; s++)
                {
                    GameObject piece = Prefab("sac_decor_" + id + "_" + sizes[s]);
                    Assert.Equal(2 * (s + 1) * factor + " " + seed + " returned", Cost(piece.GetComponent<Piece>().m_resources));
                    // None of Plant, Destructible or StaticPhysics is kept, so the piece stays a
                    // plain decoration rather than a growing or breakable tree.
                    Assert.Null(piece.GetComponent<Plant>());
                    Assert.Null(piece.GetComponent<Destructible>());
                    Assert.Null(piece.GetComponent<StaticPhysics>());
                    Transform model = piece.transform.Find("model");
                    // The model is the source tree's x scale times 0.2, 0.5 or 1, compared to four
                    // places. For example, a source scale of 1.5 gives 0.3 for the small size.
                    Assert.Equal(Prefab(tree).transform.localScale.x * scales[s], model.localScale.x, 4);
                    // The source tree's viewblock child is absent from the copied model.
                    Assert.Null(model.Find("viewblock"));
                    // The icon is the seed's own sprite object, so ash6 shows the Wood icon.
                    Assert.Same(Item<ItemDrop>(seed).m_itemData.m_shared.m_icons[0], piece.GetComponent<Piece>().m_icon);
                }
            }
        }

        [Fact]
        public void DecorTreesOffTakesThePiecesOffAndHidesTheAdvancedMenuAgain()
        {
            PieceTable table = Item<ItemDrop>("Cultivator").m_itemData.m_shared.m_buildPieces;
            // While decor trees are on, the advanced menu is shown.
            Assert.False(table.m_hideAdvancedMenu);
            _game.With("DecorTrees", false, () =>
            {
                Assert.DoesNotContain(table.m_pieces, p => p.name.StartsWith("sac_decor_"));
                Assert.DoesNotContain(Player.m_localPlayer.m_availablePieces, p => p.name.StartsWith("sac_decor_"));
                Assert.True(table.m_hideAdvancedMenu);
            });
            // After the setting is restored, all 48 pieces are back and the menu shows again.
            Assert.Equal(48, table.m_pieces.Count(p => p.name.StartsWith("sac_decor_")));
            Assert.False(table.m_hideAdvancedMenu);
        }
    }
}
