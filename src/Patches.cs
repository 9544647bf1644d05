/*
 * Turns wild berry bushes and herbs into plantable crops by cloning each wild prefab into a crop
 * and a carrot sapling into a sapling that grows into it, then makes the network and build systems
 * find these clones. RegisterForScene runs Build until it succeeds once, and later calls only
 * re-register the stored clones by name hash. _busy guards against re-entry while a call is
 * running. Clones are kept under an inactive parent that survives scene loads, so they act as
 * templates. TryRegisterCultivator adds or removes the saplings from the cultivator's pieces once
 * building is done. The placement-ghost postfix shows the grown view, with the hidden harvest part
 * switched on through GhostReveal, which BuildKind fills.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ForagersGarden
{
    // The placement ghost of the wild-crop saplings shows the grown plant instead of the sprout.
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    internal static class SaplingGhostGrownPatch
    {
        /// <summary>
        /// Reflection handle to the player's private placement ghost; if the field is not found,
        /// the postfix does nothing.
        /// </summary>
        private static readonly FieldInfo GhostField =
            AccessTools.Field(typeof(Player), "m_placementGhost");

        private static void Postfix(Player __instance)
        {
            GameObject ghost = GhostField != null ? GhostField.GetValue(__instance) as GameObject : null;
            if (ghost == null || (!ghost.name.StartsWith("sapling_sac_")
                && !ghost.name.StartsWith("sapling_seed_sac_")))
            {
                return;
            }

            // The stage views are found by child name; if either is missing, the ghost is left as
            // the game built it.
            Transform small = ghost.transform.Find("healthy");
            Transform big = ghost.transform.Find("healthy_grown");
            if (small == null || big == null)
            {
                return;
            }

            // Show the harvestable form rather than the small sprouting one.
            small.gameObject.SetActive(false);
            big.gameObject.SetActive(true);

            // The part of the plant that is hidden when picked, shown in the ghost.
            string reveal;
            // TryGetValue leaves reveal null for saplings without an entry, so then no child is
            // switched on.
            WildCrops.GhostReveal.TryGetValue(ghost.name, out reveal);

            // Passing true includes inactive children, which is what lets the hidden harvest part
            // be found and shown; every child also takes the ghost's layer.
            foreach (Transform t in big.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = ghost.layer;
                if (reveal != null && t.name == reveal)
                {
                    t.gameObject.SetActive(true);
                }
            }
            // Shadows are turned off on every renderer of the grown view, inactive ones included.
            foreach (Renderer r in big.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
    }

    // Wild berry bushes and herbs as crops: planted on cultivated ground, growing into the
    // wild plant and yielding the plant's own item.
    internal static class WildCrops
    {
        /// <summary>
        /// Per-kind settings plus state filled while building: the Crop and Sapling clones, and the
        /// wild pickable's respawn time and hidden part, kept so ApplyHerbMode can restore them
        /// when the setting changes.
        /// </summary>
        private sealed class Kind
        {
            public string Id;
            public string Wild;
            public bool Bush;
            public float Radius;
            /// <summary>
            /// Cost defaults to 5 for bushes. Yield 0 keeps the wild pickable's amount, because
            /// BuildKind only overrides it when Yield is above zero.
            /// </summary>
            public int Cost = 5;
            public int Yield;
            public GameObject Crop;
            public GameObject Sapling;
            public float WildRespawn;
            public GameObject WildHide;
        }

        /// <summary>
        /// Minimum and maximum grow time given to every sapling's Plant.
        /// </summary>
        private const float GrowTime = 12f;
        private const float GrowTimeMax = 20f;

        /// <summary>
        /// Herb entries differ from bushes by a smaller grow radius, cost 1 and yield 3.
        /// </summary>
        private static readonly Kind[] Kinds = {
            new Kind { Id = "raspberry", Wild = "RaspberryBush", Bush = true,  Radius = 0.8f },
            new Kind { Id = "blueberry", Wild = "BlueberryBush", Bush = true,  Radius = 0.8f },
            new Kind { Id = "cloudberry", Wild = "CloudberryBush", Bush = true,  Radius = 0.8f },
            new Kind { Id = "lingonberry", Wild = "LingonberryBush", Bush = true,  Radius = 0.8f },
            new Kind { Id = "dandelion", Wild = "Pickable_Dandelion", Bush = false, Radius = 0.4f, Cost = 1, Yield = 3 },
            new Kind { Id = "thistle", Wild = "Pickable_Thistle", Bush = false, Radius = 0.4f, Cost = 1, Yield = 3 },
            new Kind { Id = "fiddlehead", Wild = "Pickable_Fiddlehead", Bush = false, Radius = 0.4f, Cost = 1, Yield = 3 },
            new Kind { Id = "smokepuff", Wild = "Pickable_SmokePuff", Bush = false, Radius = 0.4f, Cost = 1, Yield = 3 },
        };

        // Inactive parent the clones are kept under.
        private static GameObject _hide;

        /// <summary>
        /// _done becomes true only after Build finds the carrot sapling. _busy blocks
        /// RegisterForScene from running again while a call is in progress.
        /// </summary>
        private static bool _done;
        private static bool _busy;

        // Sapling name to the name of the crop's part that is hidden when picked.
        internal static readonly Dictionary<string, string> GhostReveal
            = new Dictionary<string, string>();
        /// <summary>
        /// Name hash to built clone, filled by Name and read by PrefabForHash.
        /// </summary>
        private static readonly Dictionary<int, GameObject> ByHash = new Dictionary<int, GameObject>();
        /// <summary>
        /// Names of Plant's private growth-stage view fields, read by reflection in FitViews.
        /// </summary>
        private static readonly string[] StageFields = { "m_healthy", "m_unhealthy", "m_healthyGrown", "m_unhealthyGrown" };

        internal static GameObject PrefabForHash(int hash)
        {
            GameObject found;
            // Unknown hashes give null.
            return ByHash.TryGetValue(hash, out found) ? found : null;
        }

        /// <summary>
        /// Does nothing for a null scene or while already running. An exception is logged as a
        /// warning and swallowed, and the finally block clears _busy so a failure does not block
        /// later calls.
        /// </summary>
        internal static void RegisterForScene(ZNetScene scene)
        {
            if (scene == null || _busy)
            {
                return;
            }
            _busy = true;
            try
            {
                if (!_done)
                {
                    Build(scene);
                }
                else
                {
                    // A client's scene is rebuilt on connect; keep serving the clones.
                    NameAll(scene);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Forager's Garden wild crops skipped: " + e.Message);
            }
            finally
            {
                _busy = false;
            }
        }

        private static void Build(ZNetScene scene)
        {
            // Without the carrot sapling, Build returns before setting _done, so the next
            // RegisterForScene tries again.
            GameObject carrotSapling = scene.GetPrefab("sapling_carrot");
            if (carrotSapling == null)
            {
                Plugin.Log.LogDebug("Forager's Garden wild crops: carrot sapling not found yet.");
                return;
            }

            // The holder is created once and kept inactive, so clones placed under it stay
            // inactive in the hierarchy.
            if (_hide == null)
            {
                _hide = new GameObject("sac_wildcrop_hide");
                UnityEngine.Object.DontDestroyOnLoad(_hide);
                _hide.SetActive(false);
            }

            // Each kind is built in its own try so one failure does not stop the others. Any Crop
            // or Sapling left null is skipped by Name and TryRegisterCultivator.
            for (int index = 0; index < Kinds.Length; index++)
            {
                Kind k = Kinds[index];
                try
                {
                    BuildKind(scene, k, carrotSapling);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Forager's Garden wild crop " + k.Id + " skipped: " + e.Message);
                }
            }

            // _done is set even if every kind was skipped, so Build never runs again.
            _done = true;
            NameAll(scene);
            Plugin.Log.LogDebug("Forager's Garden wild crops registered.");
        }

        private static void BuildKind(ZNetScene scene, Kind k, GameObject carrotSapling)
        {
            // A kind needs a wild prefab with a Pickable whose item has an ItemDrop, plus a
            // network view on the root; otherwise it is skipped.
            GameObject wild = scene.GetPrefab(k.Wild);
            Pickable wildPick = wild != null ? wild.GetComponentInChildren<Pickable>(true) : null;
            ItemDrop item = wildPick != null && wildPick.m_itemPrefab != null
                ? wildPick.m_itemPrefab.GetComponent<ItemDrop>() : null;
            if (item == null || wild.GetComponent<ZNetView>() == null)
            {
                Plugin.Log.LogDebug("Forager's Garden wild crops: " + k.Wild + " has no pickable / item, skipped.");
                return;
            }

            k.Crop = Clone(wild, "sac_wild_" + k.Id);
            k.Crop.GetComponent<ZNetView>().m_persistent = true;
            Pickable clonePick = k.Crop.GetComponentInChildren<Pickable>(true);
            if (clonePick != null && k.Yield > 0)
            {
                clonePick.m_amount = k.Yield;
            }
            if (clonePick != null)
            {
                // The wild respawn time and hidden part are captured before ApplyHerbMode may
                // clear them, so turning regrow on later can restore them.
                k.WildRespawn = clonePick.m_respawnTimeMinutes;
                k.WildHide = clonePick.m_hideWhenPicked;
            }
            ApplyHerbMode(k);

            // A plant whose model stays when picked starts out picked, with no initial respawn delay.
            if (clonePick != null && clonePick.m_respawnTimeMinutes > 0f && ModelStays(k.Crop, clonePick))
            {
                clonePick.m_defaultPicked = true;
                clonePick.m_respawnTimeInitMin = 0f;
                clonePick.m_respawnTimeInitMax = 0f;
            }

            string tag = k.Bush ? "bush" : "wild";
            // For example, raspberry gives the sapling "sapling_sac_bush_raspberry", and dandelion
            // gives "sapling_sac_wild_dandelion"; the crop is "sac_wild_raspberry".
            k.Sapling = CloneSapling(carrotSapling, "sapling_sac_" + tag + "_" + k.Id, k, item, wild);

            if (clonePick != null && clonePick.m_respawnTimeMinutes > 0f && ModelStays(k.Crop, clonePick))
            {
                // Keyed by the sapling's name, which the ghost patch looks up with the ghost's
                // name.
                GhostReveal[k.Sapling.name] = clonePick.m_hideWhenPicked.name;
            }
        }

        // Herbs regrow like the wild plant only when the setting allows it; otherwise they
        // do not respawn.
        private static void ApplyHerbMode(Kind k)
        {
            Pickable pick = k.Crop != null ? k.Crop.GetComponentInChildren<Pickable>(true) : null;
            // Bushes keep their wild behaviour, and only herbs follow the setting.
            if (pick == null || k.Bush)
            {
                return;
            }
            bool regrow = Plugin.HerbsRegrow != null && Plugin.HerbsRegrow.Value;
            // With regrow off, the respawn time is 0 and there is no hidden part.
            pick.m_respawnTimeMinutes = regrow ? k.WildRespawn : 0f;
            pick.m_hideWhenPicked = regrow ? k.WildHide : null;
            // A herb that never regrows must not start out picked, or it could never be harvested.
            pick.m_defaultPicked = regrow && pick.m_defaultPicked;
        }

        // Reapplies the herb setting to all crops.
        internal static void ApplyHerbSetting()
        {
            for (int i = 0; i < Kinds.Length; i++)
            {
                // Kinds that were not built have a null Crop and fall through ApplyHerbMode's null
                // check.
                ApplyHerbMode(Kinds[i]);
            }
        }

        // Whether the crop keeps a visible model when picked.
        private static bool ModelStays(GameObject root, Pickable pick)
        {
            // With no hidden part, the model never counts as staying.
            GameObject hidden = pick != null ? pick.m_hideWhenPicked : null;
            if (hidden == null)
            {
                return false;
            }
            // Returns true at the first renderer that is enabled, active itself, not a particle
            // renderer, and outside the hidden part. For example, a bush's leaves count, but
            // berries under the hidden part do not.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || !r.enabled
                    || !r.gameObject.activeSelf || r.transform.IsChildOf(hidden.transform))
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        private static GameObject Clone(GameObject template, string name)
        {
            // The template is deactivated during Instantiate so the copy is created inactive and
            // its scripts do not wake on creation; its own state is then restored. The copy stays
            // inactive in the hierarchy under _hide.
            bool wasActive = template.activeSelf;
            template.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(template, _hide.transform);
            template.SetActive(wasActive);
            clone.name = name;
            clone.SetActive(true);
            return clone;
        }

        private static GameObject CloneSapling(GameObject template, string name, Kind k, ItemDrop item, GameObject wild)
        {
            // The carrot sapling supplies the Plant and Piece, whose values are then overwritten.
            // A missing component throws, and Build's per-kind catch handles it.
            GameObject sap = Clone(template, name);

            Plant plant = sap.GetComponent<Plant>();
            Piece piece = sap.GetComponent<Piece>();
            string itemName = item.m_itemData.m_shared.m_name;
            // The label is the item name followed by "(bush)" or "(plant)", or their German forms.
            string label = itemName + " " + Loc.T(k.Bush ? "(bush)" : "(plant)", k.Bush ? "(Strauch)" : "(Pflanze)");

            plant.m_name = label;
            plant.m_grownPrefabs = new GameObject[] { k.Crop };
            plant.m_growTime = GrowTime;
            plant.m_growTimeMax = GrowTimeMax;
            plant.m_growRadius = k.Radius;
            plant.m_needCultivatedGround = true;
            plant.m_biome = Heightmap.Biome.All;
            plant.m_minScale = 1f;
            plant.m_maxScale = 1f;

            // Each growth stage shows a static copy of the wild plant in place of the carrot.
            GameObject standing = StaticView(wild);
            MushroomCrops.SwapVisuals(plant, standing, 1f);
            FitViews(plant);
            UnityEngine.Object.Destroy(standing);

            piece.m_name = label;
            piece.m_description = Loc.T(
                "Grows on cultivated ground and keeps growing " + itemName + ". Needs " + k.Cost + " " + itemName + ".",
                "Wächst auf bestelltem Boden und trägt immer wieder " + itemName + ". Braucht " + k.Cost + " " + itemName + ".");
            // The item's first icon is used when present; otherwise the cloned carrot icon
            // remains.
            Sprite[] icons = item.m_itemData.m_shared.m_icons;
            if (icons != null && icons.Length > 0 && icons[0] != null)
            {
                piece.m_icon = icons[0];
            }
            // One requirement of Cost items, with m_recover false so removing the sapling does not
            // return them.
            piece.m_resources = new Piece.Requirement[]
            {
                new Piece.Requirement { m_resItem = item, m_amount = k.Cost, m_recover = false },
            };
            return sap;
        }

        // The wild plant is the last child of each stage view; the view's scale and rotation
        // are undone on it so it stands as it does wild.
        internal static void FitViews(Plant plant)
        {
            // Each of the four stage views is handled the same way; a missing field, a null view
            // or a view without children is skipped.
            foreach (string field in StageFields)
            {
                FieldInfo fi = AccessTools.Field(typeof(Plant), field);
                GameObject view = fi != null ? fi.GetValue(plant) as GameObject : null;
                if (view == null || view.transform.childCount == 0)
                {
                    continue;
                }
                // The last child is taken as the wild plant. For example, if the view's lossyScale
                // is 0.5 on every axis, the plant's scale and position are doubled. Its position
                // and rotation are also turned back by the view's local rotation.
                Transform grown = view.transform.GetChild(view.transform.childCount - 1);
                Vector3 ls = view.transform.lossyScale;
                Vector3 inv = new Vector3(Inverse(ls.x), Inverse(ls.y), Inverse(ls.z));
                Quaternion invRot = Quaternion.Inverse(view.transform.localRotation);
                grown.localScale = Vector3.Scale(grown.localScale, inv);
                grown.localPosition = Vector3.Scale(invRot * grown.localPosition, inv);
                grown.localRotation = invRot * grown.localRotation;
            }
        }

        /// <summary>
        /// Near-zero scales give 1 instead of a huge factor. For example, 0.5 gives 2, but 0.00005
        /// gives 1.
        /// </summary>
        private static float Inverse(float v) => Mathf.Abs(v) > 0.0001f ? 1f / v : 1f;

        // A static copy of the wild plant: scripts, network view, colliders and rigidbodies
        // removed, and where the model stays when picked its harvest is hidden.
        private static GameObject StaticView(GameObject wild)
        {
            // The copy sits at the origin of its parent, so only the stage view's transform places
            // it.
            GameObject clone = Clone(wild, "sac_wild_view");
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;

            Pickable pick = clone.GetComponentInChildren<Pickable>(true);
            // For plants whose model stays, the harvest part is hidden so the growing stages show
            // the plant without fruit.
            if (pick != null && pick.m_respawnTimeMinutes > 0f && ModelStays(clone, pick))
            {
                pick.m_hideWhenPicked.SetActive(false);
            }
            // Scripts other than the network view are destroyed first, then the network view
            // itself. DestroyImmediate removes them at once, before SwapVisuals uses the copy.
            foreach (MonoBehaviour b in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (b != null && !(b is ZNetView))
                {
                    UnityEngine.Object.DestroyImmediate(b);
                }
            }
            ZNetView view = clone.GetComponent<ZNetView>();
            if (view != null)
            {
                UnityEngine.Object.DestroyImmediate(view);
            }
            foreach (Collider c in clone.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
            return clone;
        }

        private static void NameAll(ZNetScene scene)
        {
            for (int i = 0; i < Kinds.Length; i++)
            {
                // Null crops or saplings from skipped kinds are ignored by Name.
                Name(scene, Kinds[i].Crop);
                Name(scene, Kinds[i].Sapling);
            }
        }

        private static void Name(ZNetScene scene, GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }
            // Each clone is stored under its stable name hash in ByHash, added to the scene's
            // prefab list once, and written into the scene's private named-prefab map through
            // reflection. Repeated calls overwrite the same entries, so rebuilding a scene is
            // harmless.
            int hash = prefab.name.GetStableHashCode();
            ByHash[hash] = prefab;
            if (scene.m_prefabs != null && !scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
            FieldInfo nf = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            Dictionary<int, GameObject> named = nf != null
                ? nf.GetValue(scene) as Dictionary<int, GameObject>
                : null;
            if (named != null)
            {
                named[hash] = prefab;
            }
        }

        // ---------- placing them ----------

        internal static bool Enabled
        {
            // If the setting has not been bound, the saplings count as enabled.
            get { return Plugin.CultivatorPlants == null || Plugin.CultivatorPlants.Value; }
        }

        // Adds or removes the saplings in the cultivator's pieces per the setting; returns
        // whether the table changed.
        internal static bool TryRegisterCultivator()
        {
            // Nothing can change before the clones exist or before the object database is loaded.
            if (!_done || ObjectDB.instance == null)
            {
                return false;
            }
            GameObject probe = ObjectDB.instance.GetItemPrefab("Cultivator");
            ItemDrop cultivator = probe != null ? probe.GetComponent<ItemDrop>() : null;
            // The table is reached through the Cultivator item's shared data; any missing link
            // returns false.
            PieceTable table = cultivator != null && cultivator.m_itemData != null
                && cultivator.m_itemData.m_shared != null
                ? cultivator.m_itemData.m_shared.m_buildPieces : null;
            if (table == null || table.m_pieces == null)
            {
                return false;
            }

            // Adding checks Contains to avoid duplicates, and removal counts only when the sapling
            // was present. For example, enabling twice returns true, then false.
            bool want = Enabled;
            bool changed = false;
            for (int i = 0; i < Kinds.Length; i++)
            {
                GameObject sapling = Kinds[i].Sapling;
                if (sapling == null)
                {
                    continue;
                }
                if (want)
                {
                    if (!table.m_pieces.Contains(sapling))
                    {
                        table.m_pieces.Add(sapling);
                        changed = true;
                    }
                }
                else if (table.m_pieces.Remove(sapling))
                {
                    changed = true;
                }
            }
            return changed;
        }
    }
}
