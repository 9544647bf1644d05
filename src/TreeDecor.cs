/*
 * Builds and registers the decorative tree pieces, then keeps the Cultivator's piece list in line
 * with the DecorTrees setting. A Harmony postfix on ZNetScene.Awake calls RegisterForScene, which
 * runs Build once. Build makes one prefab per Kind and size: it clones the sapling shell under a
 * hidden inactive holder, strips it, attaches a stripped and scaled copy of the tree model, fills
 * in the Piece fields and renders an icon. Later Awakes only re-register the finished prefabs in
 * the scene and in ByHash. On the local player's spawn, TryRegisterCultivator adds or removes the
 * prefabs and the advanced-menu flag, and QueenHives.RefreshKnown runs only when something
 * changed. All state is static, and TryRegisterCultivator does nothing until Build has completed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ForagersGarden
{
    // Decorative trees: one buildable Cultivator entry for each tree variant the game already has (beech,
    // birch, oak, fir, pine, snow, the Ashlands ones), in three sizes each.
    //
    // Each variant clones the sapling shell (its grower parts removed) and takes the in-game tree's model as
    // its body, scaled to the chosen size. There is NO Plant on these pieces: they never grow and never drop
    // wood; the hammer removes one and hands the materials back.
    //
    // The prefabs are built on ZNetScene.Awake and registered with the scene; the Cultivator entries follow
    // the DecorTrees setting (see TryRegisterCultivator).
    internal static class TreeDecor
    {
        /// <summary>
        /// Inactive parent that survives scene loads. Every clone sits under it, so setting a clone
        /// active only sets its own flag and its components stay dormant while it is a template.
        /// </summary>
        static GameObject _hide;
        /// <summary>
        /// Set once Build has run its loop, even if some kinds failed; after that RegisterForScene
        /// only re-registers, and failed kinds are not retried.
        /// </summary>
        static bool _done;
        static bool _busy; // ZNetScene.Awake can fire more than once per session
        static bool _menuSaved; // the Cultivator's advanced-menu flag and whether we changed it (for hand-back)
        /// <summary>
        /// Captured on the first SetAdvancedMenu call and never refreshed afterwards.
        /// </summary>
        static bool _menuOriginal;
        const int IconSize = 128;

        /// <summary>
        /// SizeIds, SizeNames, SizeScale and SizeCost are parallel arrays indexed by size 0..2, and
        /// Kind.Pieces has the same three slots; e.g. the half-grown oak costs 4 × 1 = 4 Acorn and
        /// the full Ashlands giant tree costs 6 × 5 = 30 Wood.
        /// </summary>
        static readonly string[] SizeIds = new[] { "small", "half", "full" };
        static readonly string[] SizeNames = new[] { "small", "half-grown", "grown" };
        // Model scale per size.
        static readonly float[] SizeScale = new[] { 0.2f, 0.5f, 1f };
        // Base cost per size, multiplied by the kind's CostFactor.
        static readonly int[] SizeCost = new[] { 2, 4, 6 };

        /// <summary>
        /// Tree is a ZNetScene prefab name and Seed an ObjectDB item used as the building cost; a
        /// missing tree skips the kind, and a missing seed falls back to Wood.
        /// </summary>
        static readonly Kind[] Kinds =
        {
            new Kind { Id = "beech", Tree = "Beech1", Seed = "BeechSeeds", Title = "Beech" },
            new Kind { Id = "birch", Tree = "Birch1", Seed = "BirchSeeds", Title = "Birch" },
            new Kind { Id = "birch_autumn", Tree = "Birch1_aut", Seed = "BirchSeeds", Title = "Autumn birch" },
            new Kind { Id = "oak", Tree = "Oak1", Seed = "Acorn", Title = "Oak" },
            new Kind { Id = "fir", Tree = "FirTree", Seed = "FirCone", Title = "Fir" },
            new Kind { Id = "fir_big", Tree = "FirTree_big", Seed = "FirConeFrost", Title = "Big fir" },
            new Kind { Id = "pine", Tree = "Pinetree_01", Seed = "PineCone", Title = "Pine" },
            new Kind { Id = "snow_pine", Tree = "Pinetree_Snow", Seed = "PineCone", Title = "Snow pine" },
            new Kind { Id = "snow_pine_dead", Tree = "Pinetree_Snow_dead", Seed = "PineCone", Title = "Dead snow pine" },
            new Kind { Id = "snow_fir", Tree = "SnowFirTree", Seed = "FirConeFrost", Title = "Snow fir" },
            new Kind { Id = "snow_fir_wide", Tree = "SnowFirTree 2", Seed = "FirConeFrost", Title = "Wide snow fir" },
            new Kind { Id = "ash1", Tree = "AshlandsTree1", Seed = "Wood", Title = "Ashlands tree 1", CostFactor = 5 },
            new Kind { Id = "ash3", Tree = "AshlandsTree3", Seed = "Wood", Title = "Ashlands tree 2", CostFactor = 5 },
            new Kind { Id = "ash4", Tree = "AshlandsTree4", Seed = "Wood", Title = "Ashlands tree 3", CostFactor = 5 },
            new Kind { Id = "ash5", Tree = "AshlandsTree5", Seed = "Wood", Title = "Ashlands tree 4", CostFactor = 5 },
            new Kind { Id = "ash6", Tree = "AshlandsTree6", Seed = "Wood", Title = "Ashlands giant tree", CostFactor = 5 }
        };

        sealed class Kind
        {
            public string Id;
            public string Tree;
            public string Seed;
            public string Title;
            public int CostFactor = 1;
            /// <summary>
            /// One slot per size index; a slot stays null when its size or the whole kind failed,
            /// and every loop over Pieces skips nulls.
            /// </summary>
            public GameObject[] Pieces = new GameObject[3];
        }

        /// <summary>
        /// Stable name hash to decor prefab, filled by Name; PrefabForHash gives null for any hash
        /// not in it.
        /// </summary>
        static readonly Dictionary<int, GameObject> ByHash = new Dictionary<int, GameObject>();

        /// <summary>
        /// Counts as on while the setting is not bound yet (null).
        /// </summary>
        internal static bool Enabled => Plugin.DecorTrees == null || Plugin.DecorTrees.Value;

        internal static GameObject PrefabForHash(int hash) => ByHash.TryGetValue(hash, out var prefab) ? prefab : null;

        /// <summary>
        /// Entry point from both patches. _busy blocks re-entry during a build, and exceptions are
        /// logged here so they never escape the Awake postfix.
        /// </summary>
        internal static void RegisterForScene(ZNetScene scene)
        {
            if (scene == null || _busy) return;
            _busy = true;
            try
            {
                // Build returns without setting _done when the shell or ObjectDB is missing, so a
                // later call retries it.
                if (!_done) Build(scene);
                else NameAll(scene);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Forager's Garden decoration trees skipped: " + e);
            }
            finally
            {
                _busy = false;
            }
        }

        static void Build(ZNetScene scene)
        {
            var shellTemplate = scene.GetPrefab("sapling_carrot"); // the sapling shell, always present
            if (shellTemplate == null || ObjectDB.instance == null)
            {
                Plugin.Log.LogDebug("Forager's Garden decoration trees: sapling shell / items not found yet.");
                return; // not final: a later ZNetScene.Awake retries
            }

            if (_hide == null)
            {
                _hide = new GameObject("sac_decor_hide");
                UnityEngine.Object.DontDestroyOnLoad(_hide);
                _hide.SetActive(false); // templates stay inert clones-source
            }

            // Each kind gets its own try, so one failing kind does not stop the rest.
            for (int k = 0; k < Kinds.Length; k++)
            {
                try
                {
                    BuildKind(scene, Kinds[k], shellTemplate);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Forager's Garden decoration tree " + Kinds[k].Id + " skipped: " + e.Message);
                }
            }

            _done = true;
            NameAll(scene);
            Plugin.Log.LogDebug("Forager's Garden decoration trees registered.");
        }

        static void BuildKind(ZNetScene scene, Kind k, GameObject shellTemplate)
        {
            var tree = scene.GetPrefab(k.Tree);
            if (tree == null)
            {
                Plugin.Log.LogDebug("Forager's Garden decoration trees: " + k.Tree + " not found, skipped.");
                return;
            }

            // Fallback example: if FirConeFrost is missing, Wood is used and the factor becomes
            // max(1, 5) = 5, so the full size costs 30 Wood.
            var item = ObjectDB.instance.GetItemPrefab(k.Seed);
            int factor = k.CostFactor;
            if (item == null)
            {
                item = ObjectDB.instance.GetItemPrefab("Wood");
                factor = Math.Max(factor, 5);
            }

            var costDrop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (costDrop == null)
            {
                Plugin.Log.LogDebug("Forager's Garden decoration trees: no cost item for " + k.Id + ", skipped.");
                return;
            }

            // The shared m_name is inserted as-is into the description text below.
            string itemName = costDrop.m_itemData.m_shared.m_name;
            for (int s = 0; s < SizeIds.Length; s++)
            {
                try
                {
                    k.Pieces[s] = BuildPiece(shellTemplate, tree, k, s, costDrop, itemName, SizeCost[s] * factor);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Forager's Garden decoration tree " + k.Id + " (" + SizeIds[s] + ") skipped: " + e.Message);
                }
            }
        }

        static GameObject BuildPiece(GameObject shellTemplate, GameObject tree, Kind k, int size, ItemDrop item, string itemName, int cost)
        {
            // The name gives the prefab its identity, e.g. "sac_decor_oak_half"; Name registers
            // its stable hash, so ids must stay unique and unchanged.
            var go = Clone(shellTemplate, "sac_decor_" + k.Id + "_" + SizeIds[size]);

            // Strip the sapling's grower half: it must not grow, drop wood, or fall down as a world object.
            foreach (var comp in go.GetComponents<Component>())
            {
                // The shell root loses its own collider; collision comes only from the tree
                // model's colliders, which StripToModel moves to the piece layer.
                if (comp is Plant || comp is Destructible || comp is StaticPhysics || comp is Collider)
                    UnityEngine.Object.DestroyImmediate(comp);
            }
            // DestroyImmediate removes the child at once and childCount drops, so counting down
            // keeps each index valid.
            for (int i = go.transform.childCount - 1; i >= 0; i--) // the shell's own children
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);

            // The tree's model becomes the body, stripped of its logic and scaled to the chosen size.
            var model = Clone(tree, "model");
            StripToModel(model);
            model.transform.SetParent(go.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            // This multiplies the tree prefab's own scale, so 0.5 halves whatever scale it already
            // had.
            model.transform.localScale = model.transform.localScale * SizeScale[size];

            int layer = LayerMask.NameToLayer("piece");
            // If the "piece" layer does not exist, the shell keeps its current layer.
            go.layer = layer >= 0 ? layer : go.layer;
            var zn = go.GetComponent<ZNetView>();
            if (zn != null) zn.m_persistent = true;

            // Both Loc.T arguments are the same English text here, unlike the description, which
            // passes an English and a German one.
            string title = Loc.T(k.Title + " (" + SizeNames[size] + ")", k.Title + " (" + SizeNames[size] + ")");
            var piece = go.GetComponent<Piece>();
            piece.m_name = title;
            piece.m_description = Loc.T("Decoration: does not grow and gives no wood. Remove it with the hammer to get the materials back. Needs " + cost + " " + itemName + ".", "Dekoration: wächst nicht und gibt kein Holz. Mit dem Hammer entfernen, um das Material zurückzubekommen. Braucht " + cost + " " + itemName + ".");
            // Icon order: the rendered icon, else the cost item's first icon, else the shell's
            // icon stays as it was.
            var icon = RenderIcon(model, SizeScale[size], k.Id + "_" + SizeIds[size]);
            var shared = item.m_itemData.m_shared;
            if (icon != null) piece.m_icon = icon;
            else if (shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0] != null) piece.m_icon = shared.m_icons[0];
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_usage = Piece.UsageTagFlags.Garden;
            // A single requirement with m_recover set, which is what returns the cost when the
            // hammer removes the piece.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = item, m_amount = cost, m_recover = true } };
            // Placeable on any ground, not only on cultivated soil, and not in water.
            piece.m_groundOnly = true;
            piece.m_cultivatedGroundOnly = false;
            piece.m_noInWater = true;
            piece.m_canBeRemoved = true;

            return go;
        }

        // Removes the tree's scripts, network view, rigidbodies and viewblock; its colliders move to the
        // piece layer.
        static void StripToModel(GameObject model)
        {
            // The true argument also reaches inactive children. LODGroup, renderers and colliders
            // are not MonoBehaviours, so they survive for RenderIcon and collision.
            foreach (var mb in model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
            }
            var zn = model.GetComponent<ZNetView>();
            if (zn != null) UnityEngine.Object.DestroyImmediate(zn);

            foreach (var rb in model.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);

            var blockView = model.transform.Find("viewblock");
            if (blockView != null) UnityEngine.Object.DestroyImmediate(blockView.gameObject);

            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer >= 0)
            {
                foreach (var col in model.GetComponentsInChildren<Collider>(true))
                {
                    if (col != null) col.gameObject.layer = pieceLayer;
                }
            }
        }

        // Renders the model into an icon with flat ambient light and one directional light. Any pixel that
        // carries visible color is made opaque; only true background stays transparent.
        static Sprite RenderIcon(GameObject model, float sizeScale, string debugName)
        {
            // On a device without graphics, as on a dedicated server, no icon is rendered and
            // BuildPiece uses its fallback.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return null;
            GameObject probe = null;
            GameObject camGo = null;
            GameObject lightGo = null;
            RenderTexture rt = null;
            bool fogWas = RenderSettings.fog;
            var ambsWas = RenderSettings.ambientMode;
            var ambWas = RenderSettings.ambientLight;
            try
            {
                // The copy is instantiated without a parent, so SetActive(true) really activates
                // it and its renderers report bounds. It keeps the model's size scaling and is
                // placed far from the playable area.
                probe = UnityEngine.Object.Instantiate(model, new Vector3(20000f, 20000f, 20000f), Quaternion.identity);
                probe.SetActive(true);
                foreach (var ps in probe.GetComponentsInChildren<ParticleSystem>(true))
                    UnityEngine.Object.DestroyImmediate(ps.gameObject);
                foreach (var t in probe.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = 30;
                foreach (var lod in probe.GetComponentsInChildren<LODGroup>(true))
                    lod.ForceLOD(0); // preview shows the near-detail mesh

                Vector3 pivot = probe.transform.position;
                bool any = false;
                Bounds bounds = default;
                // Only active renderers count, and particle renderers are skipped, so the bounds
                // cover the meshes alone.
                foreach (var r in probe.GetComponentsInChildren<Renderer>(false))
                {
                    if (r is ParticleSystemRenderer) continue;
                    if (!any) { bounds = r.bounds; any = true; }
                    else bounds.Encapsulate(r.bounds);
                }
                // A model with no renderer returns null, and BuildPiece falls back to the item
                // icon.
                if (!any) return null;

                // This undoes the size scale so every size is framed as the full-grown tree.
                // Example: a half-grown tree 5 tall from its pivot becomes size.y = 10, and its
                // center moves from 2.5 up to 5. With half = 5.4 the frame spans 0..10.8, so the
                // tree fills roughly the lower half and the sizes look different. The 0.01 floor
                // avoids dividing by zero.
                float modelScale = 1f / Mathf.Max(0.01f, sizeScale);
                Vector3 size = bounds.size * modelScale;
                Vector3 boundsCenter = pivot + (bounds.center - pivot) * modelScale;
                // 1.08 leaves an 8% margin around the largest extent.
                float half = Mathf.Max(size.x, size.y, size.z) * 0.5f * 1.08f;

                camGo = new GameObject("sac_decor_icon_camera");
                var cam = camGo.AddComponent<Camera>();
                // Kept disabled so it draws only on the explicit Render call below.
                cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.cullingMask = 1 << 30;
                cam.orthographic = true;
                cam.orthographicSize = half;
                cam.nearClipPlane = 0.1f;
                // The camera sits half × 3 + size.z / 2 in front of the center looking along +z,
                // and the far plane of half × 6 + size.z covers the model's whole depth.
                cam.farClipPlane = half * 6f + size.z;
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.transform.position = boundsCenter + new Vector3(0f, 0f, -(half * 3f + size.z * 0.5f));
                cam.transform.rotation = Quaternion.identity;

                lightGo = new GameObject("sac_decor_icon_light");
                var dlight = lightGo.AddComponent<Light>();
                dlight.type = LightType.Directional;
                dlight.cullingMask = 1 << 30;
                dlight.intensity = 1.15f;
                dlight.shadows = LightShadows.None;
                dlight.transform.rotation = Quaternion.Euler(35f, -25f, 0f);

                // These are global scene settings; the finally block restores all three, even on
                // failure.
                RenderSettings.fog = false;
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.55f, 0.55f, 0.55f);
                rt = new RenderTexture(IconSize, IconSize, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();

                // ReadPixels reads from the active render texture, so it is swapped in and the
                // previous one is put back.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0f, 0f, IconSize, IconSize), 0, 0);
                var px = tex.GetPixels();
                int covered = 0;
                for (int i = 0; i < px.Length; i++)
                {
                    var p = px[i];
                    // Example: a dark-red pixel (0.1, 0, 0) with alpha 0.3 has a channel sum of
                    // 0.1 > 0.03, so it becomes opaque; (0.01, 0.01, 0.005) stays as background.
                    if (p.a < 0.99f && p.r + p.g + p.b > 0.03f) p.a = 1f;
                    if (p.a > 0.5f) covered++;
                    px[i] = p;
                }
                tex.SetPixels(px);
                tex.Apply();
                RenderTexture.active = prev;

                // Fewer than 128 opaque pixels out of 16384 means the model barely showed, so the
                // texture is dropped and null is returned.
                if (covered < IconSize) { UnityEngine.Object.Destroy(tex); return null; }
                return Sprite.Create(tex, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Forager's Garden decoration tree icon " + debugName + ": " + e.Message);
                return null;
            }
            finally
            {
                RenderSettings.fog = fogWas;
                RenderSettings.ambientMode = ambsWas;
                RenderSettings.ambientLight = ambWas;
                // Clears the active texture only if it is still this one, which is the case when
                // an exception hit before prev was restored.
                if (RenderTexture.active == rt) RenderTexture.active = null;
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
                if (probe != null) UnityEngine.Object.Destroy(probe);
                if (camGo != null) UnityEngine.Object.Destroy(camGo);
                if (lightGo != null) UnityEngine.Object.Destroy(lightGo);
            }
        }

        // Instantiates the template while it is inactive, under the hidden holder, then restores the
        // template's active state.
        static GameObject Clone(GameObject template, string name)
        {
            // The clone ends with activeSelf true, so copies made from it by Instantiate without a
            // parent, such as the RenderIcon probe, come out active.
            bool was = template.activeSelf;
            template.SetActive(false);
            var clone = UnityEngine.Object.Instantiate(template, _hide.transform);
            template.SetActive(was);
            clone.name = name;
            clone.SetActive(true);
            return clone;
        }

        /// <summary>
        /// Runs after every build and every later Awake, since a new ZNetScene instance starts with
        /// its own prefab lists.
        /// </summary>
        static void NameAll(ZNetScene scene)
        {
            for (int i = 0; i < Kinds.Length; i++)
                for (int s = 0; s < SizeIds.Length; s++)
                    Name(scene, Kinds[i].Pieces[s]);
        }

        static void Name(ZNetScene scene, GameObject prefab)
        {
            if (prefab == null) return;
            // Assigning by key and checking Contains keep repeated calls from adding duplicates.
            ByHash[StringExtensionMethods.GetStableHashCode(prefab.name)] = prefab;
            if (scene.m_prefabs != null && !scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            // m_namedPrefabs is read by reflection; if it is missing or of another type, only
            // m_prefabs is updated.
            var field = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            if (field?.GetValue(scene) is Dictionary<int, GameObject> named)
                named[StringExtensionMethods.GetStableHashCode(prefab.name)] = prefab; // ZNetScene.GetPrefab(int)
        }

        // The decor prefabs live on the Cultivator. They are added while the setting is on and removed
        // when it is off. Called again from Player.OnSpawned.
        internal static bool TryRegisterCultivator()
        {
            // Returns true only when the piece list or the menu flag changed; it returns false
            // before Build has completed or without ObjectDB.
            if (!_done || ObjectDB.instance == null) return false;
            var hoe = ObjectDB.instance.GetItemPrefab("Cultivator");
            var cultivator = hoe != null ? hoe.GetComponent<ItemDrop>() : null;
            var table = cultivator != null && cultivator.m_itemData?.m_shared != null ? cultivator.m_itemData.m_shared.m_buildPieces : null;
            if (table == null || table.m_pieces == null) return false;

            bool on = Enabled;
            bool any = false;
            for (int k = 0; k < Kinds.Length; k++)
            {
                for (int s = 0; s < SizeIds.Length; s++)
                {
                    var prefab = Kinds[k].Pieces[s];
                    if (prefab == null) continue;
                    // The Contains check makes adding idempotent, and Remove returns false when
                    // the piece is absent, so repeated calls change nothing.
                    if (on && !table.m_pieces.Contains(prefab))
                    {
                        table.m_pieces.Add(prefab);
                        any = true;
                    }
                    else if (!on && table.m_pieces.Remove(prefab))
                    {
                        any = true;
                    }
                }
            }

            // A change to the menu flag alone also counts as a change.
            any |= SetAdvancedMenu(table, on);
            return any;
        }

        // While the decor pieces are on the Cultivator its advanced menu is shown; otherwise the original
        // flag is restored.
        static bool SetAdvancedMenu(PieceTable table, bool on)
        {
            if (!_menuSaved)
            {
                _menuOriginal = table.m_hideAdvancedMenu;
                _menuSaved = true;
            }
            // On gives false, so the menu is shown; off gives back the saved flag. Example: saved
            // true, turned on gives false and returns true, and turned off later gives true again.
            bool want = !on && _menuOriginal;
            if (table.m_hideAdvancedMenu == want) return false;
            table.m_hideAdvancedMenu = want;
            return true;
        }
    }

    // Server + listen session build order: ZNetScene.Awake is where basegame registers prefabs.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneTreeDecorPatch
    {
        /// <summary>
        /// The postfix runs after the game's own Awake has filled the scene's prefab lists.
        /// </summary>
        static void Postfix(ZNetScene __instance) => TreeDecor.RegisterForScene(__instance);
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerTreeDecorPatch
    {
        static void Postfix(Player __instance)
        {
            // Only the locally owned player triggers registration.
            if (__instance == null || !__instance.IsOwner()) return;
            // Retries Build when the Awake call found ObjectDB or the shell missing; otherwise
            // this only re-registers.
            if (ZNetScene.instance != null) TreeDecor.RegisterForScene(ZNetScene.instance);
            // RefreshKnown runs only when the Cultivator table or its menu flag actually changed.
            if (TreeDecor.TryRegisterCultivator()) QueenHives.RefreshKnown(__instance);
        }
    }
}
