/*
 * Copies the game's queen bee item and beehive piece into three tinted variants at runtime. Each
 * hive yields another existing item instead of honey and asks for its matching queen. The first
 * RegisterForScene call that finds both templates builds everything once; later calls only
 * re-register the clones in the scene's prefab list and name table. AddToDb puts the queens into
 * ObjectDB and adds or removes their workbench recipes by the Enabled setting, while
 * TryRegisterHammer does the same for the hive pieces. Three Harmony postfixes drive these steps,
 * and ApplySetting re-runs them when the setting changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForagersGarden
{
    // Three beehives that make ice, royal jelly and crystal instead of honey.
    // Each hive is a copy of the vanilla piece_beehive with its own honey item,
    // and each needs its own queen: a tinted copy of the vanilla QueenBee,
    // crafted at the workbench from one Queen Bee plus ten of the hive's own
    // material. Prefabs and recipes are built and registered at runtime; the
    // recipes and hammer pieces are removed while the setting is off.
    internal static class QueenHives
    {
        /// <summary>
        /// Fixed count of the hive's output item in each queen recipe, next to one Queen Bee;
        /// m_amountPerLevel is 0, so the count never grows.
        /// </summary>
        private const int MaterialAmount = 10;
        /// <summary>
        /// Cap in pixels on the longer side of a tinted texture: a 2048x1024 source becomes
        /// 1024x512, and smaller sources keep their size.
        /// </summary>
        private const int MaxTexture = 1024;

        // How strongly each pixel moves towards its tinted shade.
        private const float TintMix = 0.9f;

        /// <summary>
        /// Inactive holder kept across scene loads. Clones sit under it, so they are active
        /// themselves but inactive in the hierarchy and never run as live objects.
        /// </summary>
        private static GameObject _hide;
        /// <summary>
        /// Set in Build from piece_workbench; while null, MakeRecipe returns null and no queen can
        /// be crafted.
        /// </summary>
        private static CraftingStation _workbench;
        /// <summary>
        /// Set once Build has got past the template check. After that RegisterForScene only
        /// re-registers, and AddToDb, ApplySetting and TryRegisterHammer do nothing before it.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Guard against a nested RegisterForScene call while one is still running.
        /// </summary>
        private static bool _busy;

        /// <summary>
        /// True when Unity runs without a graphics device. Every recolour and icon tint then
        /// returns early, so no texture work is tried.
        /// </summary>
        private static bool NoGraphics
        {
            get { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
        }

        // Looks up a registered queen or hive prefab by the stable hash of its
        // name.
        internal static GameObject PrefabForHash(int hash)
        {
            GameObject prefab;
            // ByHash is filled only by Name, so every hash gives null until a build has registered
            // the clones.
            return ByHash.TryGetValue(hash, out prefab) ? prefab : null;
        }

        // Called from the ZNetScene.Awake and Player.OnSpawned postfixes.
        internal static void RegisterForScene(ZNetScene scene)
        {
            // A null scene or a nested call is ignored.
            if (scene == null || _busy)
                return;

            _busy = true;
            try
            {
                // Later calls only re-register the existing clones; Name adds them to this scene's
                // lists only where they are missing.
                if (!_done)
                    Build(scene);
                else
                    NameAll(scene);

                // Runs on every call, but AddToDb returns until _done is set and the DB already
                // holds the Hammer item.
                AddToDb(ObjectDB.instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Forager's Garden queen hives skipped: " + ex.Message);
            }
            finally
            {
                // Cleared even after an exception, so a failed pass never blocks later calls.
                _busy = false;
            }
        }

        private static GameObject Find(ZNetScene scene, string name)
        {
            // Scene prefabs are searched first, then ObjectDB items; the result is null if neither
            // has the name or ObjectDB does not exist yet.
            GameObject go = scene.GetPrefab(name);
            if (go == null && ObjectDB.instance != null)
                go = ObjectDB.instance.GetItemPrefab(name);
            return go;
        }

        private static void Build(ZNetScene scene)
        {
            GameObject queenBee = Find(scene, "QueenBee");
            // The hive template is a piece, so only the scene's prefabs are searched.
            GameObject beehivePrefab = scene.GetPrefab("piece_beehive");
            if (queenBee == null || beehivePrefab == null)
            {
                // Not available yet; a later call retries.
                Plugin.Log.LogDebug("Forager's Garden queen hives: "
                    + "QueenBee / piece_beehive not found yet.");
                return;
            }

            // Created once and reused if Build has to run again.
            if (_hide == null)
            {
                _hide = new GameObject("sac_queenhive_hide");
                // Keeps the holder and every clone under it alive across scene loads, so the
                // references kept in Kinds stay valid for later scenes.
                Object.DontDestroyOnLoad(_hide);
                _hide.SetActive(false);
            }

            GameObject ws = scene.GetPrefab("piece_workbench");
            _workbench = ws != null ? ws.GetComponent<CraftingStation>() : null;
            // A missing workbench is only logged; queens and hives are still built, just without
            // recipes.
            if (_workbench == null)
                Plugin.Log.LogWarning(
                    "Forager's Garden queen hives: workbench not found, the queens cannot be crafted.");

            foreach (Kind k in Kinds)
            {
                // Each kind fails on its own. The others are still built, and the failed kind
                // keeps whatever fields were set before the exception.
                try
                {
                    BuildKind(scene, k, queenBee, beehivePrefab);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Forager's Garden queen hive " + k.HiveId
                        + " skipped: " + ex.Message);
                }
            }

            // Set even when some kinds were skipped. Those kinds are never retried, because later
            // calls go to NameAll instead of Build.
            _done = true;
            NameAll(scene);
            Plugin.Log.LogDebug("Forager's Garden queen hives registered.");
        }

        private static void BuildKind(ZNetScene scene, Kind k, GameObject queenBee, GameObject beehive)
        {
            GameObject outputGo = Find(scene, k.Output);
            ItemDrop outputDrop = outputGo != null ? outputGo.GetComponent<ItemDrop>() : null;
            ItemDrop queenBeeDrop = queenBee.GetComponent<ItemDrop>();
            if (outputDrop == null || queenBeeDrop == null)
            {
                Plugin.Log.LogDebug("Forager's Garden queen hives: " + k.Output
                    + " / QueenBee item not found, skipped.");
                return;
            }

            // Both are kept for MakeRecipe, which needs them for the queen recipe's two
            // requirements.
            k.OutputDrop = outputDrop;
            k.QueenBeeDrop = queenBeeDrop;

            // Queen: the vanilla queen bee, recoloured and renamed.
            k.Queen = Clone(queenBee, k.QueenId);
            ItemDrop queenDrop = k.Queen.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData qs = queenDrop.m_itemData.m_shared;
            qs.m_name = Loc.T(k.QueenEn, k.QueenDe);
            qs.m_description = Loc.T(k.QueenDescEn, k.QueenDescDe);
            Sprite[] icons = qs.m_icons;
            // Only the first icon is tinted, and the new array holds just that one. If tinting
            // fails, the original icons stay.
            Sprite tintedIcon = icons != null && icons.Length > 0 ? TintSprite(icons[0], k.Tint) : null;
            if (tintedIcon != null)
                qs.m_icons = new[] { tintedIcon };
            // Tints the queen's mesh renderers; particle renderers are left out by Recolor.
            Recolor(k.Queen, k.Tint, null);

            // Hive: the vanilla hive body with its own honey item. The hive's
            // own name is renamed together with the piece name.
            k.Hive = Clone(beehive, k.HiveId);
            Beehive bh = k.Hive.GetComponent<Beehive>();
            Piece pc = k.Hive.GetComponent<Piece>();
            // If the clone lacks either component, it is destroyed and set to null. NameAll,
            // TryRegisterHammer and ByHash then skip it, while this kind's queen stays built and
            // still gets its recipe.
            if (bh == null || pc == null)
            {
                Plugin.Log.LogWarning(
                    "Forager's Garden queen hives: piece_beehive lost Beehive/Piece.");
                Object.Destroy(k.Hive);
                k.Hive = null;
                return;
            }

            string name = Loc.T(k.HiveEn, k.HiveDe);
            // This clone now produces the output item (for example Ice) where the vanilla hive
            // produces honey.
            bh.m_honeyItem = outputDrop;
            bh.m_name = name;
            // The same localised name goes on both the Beehive and the Piece, so hover text and
            // build menu agree.
            pc.m_name = name;
            pc.m_description = Loc.T(k.HiveDescEn, k.HiveDescDe);
            // The copied requirement list swaps the Queen Bee for this kind's queen, so the hive
            // can only be built with her.
            pc.m_resources = HiveResources(pc.m_resources, queenDrop);

            Sprite tintedHoverIcon = pc.m_icon != null ? TintSprite(pc.m_icon, k.Tint) : null;
            if (tintedHoverIcon != null)
                pc.m_icon = tintedHoverIcon;

            // The bee effect is skipped here and recoloured by RecolorBees.
            Recolor(k.Hive, k.Tint, bh.m_beeEffect != null ? bh.m_beeEffect.transform : null);
            // With no bee effect, skip is null above and RecolorBees returns at once.
            RecolorBees(bh.m_beeEffect, k.Tint);
        }

        private static GameObject Clone(GameObject template, string name)
        {
            // Instantiated from an inactive template under the inactive holder,
            // so the copy does not wake up as a live object.
            bool wasActive = template.activeSelf;
            template.SetActive(false);
            GameObject go = Object.Instantiate(template, _hide.transform);
            // The template's own active state is restored, so the vanilla prefab is left as it
            // was.
            template.SetActive(wasActive);
            go.name = name;
            // The copy is active itself but stays inactive under _hide. Objects the game later
            // instantiates from it start active.
            go.SetActive(true);
            return go;
        }

        private static Piece.Requirement[] HiveResources(Piece.Requirement[] source, ItemDrop queen)
        {
            // New Requirement objects are built, so the vanilla beehive's array and entries are
            // never changed. Null entries are dropped, and a null source yields only the added
            // queen.
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            bool replaced = false;
            if (source != null)
            {
                foreach (Piece.Requirement r in source)
                {
                    if (r == null)
                        continue;

                    Piece.Requirement copy = new Piece.Requirement
                    {
                        m_resItem = r.m_resItem,
                        m_amount = r.m_amount,
                        m_amountPerLevel = r.m_amountPerLevel,
                        m_recover = r.m_recover
                    };

                    // GetPrefabName strips the instance suffix from the name.
                    if (r.m_resItem != null
                        && Utils.GetPrefabName(r.m_resItem.gameObject) == "QueenBee")
                    {
                        // Amount, per-level amount and recover flag are kept from the original;
                        // only the item changes. A source of {Wood 10, QueenBee 1} becomes {Wood
                        // 10, sac_queen_ice 1}.
                        copy.m_resItem = queen;
                        replaced = true;
                    }

                    list.Add(copy);
                }
            }

            // With no Queen Bee entry found, one queen is appended, count 1 and not recovered.
            if (!replaced)
            {
                Plugin.Log.LogDebug("Forager's Garden queen hives: piece_beehive has no "
                    + "Queen Bee requirement, queen added.");
                list.Add(new Piece.Requirement { m_resItem = queen, m_amount = 1, m_amountPerLevel = 0, m_recover = false });
            }

            return list.ToArray();
        }

        // Replaces the main texture of every renderer with a tinted copy, or
        // sets the colour where there is no texture. Particle renderers and
        // anything under skip are left alone; without graphics nothing is done.
        private static void Recolor(GameObject root, Color tint, Transform skip)
        {
            if (NoGraphics)
                return;

            // The true argument includes renderers on inactive children.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are handled only in RecolorBees, where their start colour is
                // set too.
                if (r is ParticleSystemRenderer)
                    continue;

                if (skip != null && r.transform.IsChildOf(skip))
                    continue;

                // Renderer.materials hands back per-renderer instances, so tinting them leaves the
                // shared materials of the vanilla prefabs alone.
                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                    TintMaterial(mats[i], tint);

                // Writing the array back is needed for the tinted instances to be used.
                r.materials = mats;
            }
        }

        /// <summary>
        /// Returns true only when a tinted texture replaced the main texture. The _Color fallback
        /// returns false, and RecolorBees uses that to pick the particle start colour.
        /// </summary>
        private static bool TintMaterial(Material m, Color tint)
        {
            if (m == null)
                return false;

            // The HasProperty check avoids reading mainTexture on shaders that have no _MainTex.
            Texture src = m.HasProperty("_MainTex") ? m.mainTexture : null;
            Texture2D tinted = src != null ? TintedTexture(src, tint) : null;
            if (tinted != null)
            {
                m.mainTexture = tinted;
                return true;
            }

            // Without a usable texture, the colour is set to the tint outright, not mixed.
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", tint);
            return false;
        }

        // The bee effect: its renderers are recoloured, and each particle
        // system starts white over a tinted texture or in the tint itself.
        private static void RecolorBees(GameObject effect, Color tint)
        {
            if (effect == null || NoGraphics)
                return;

            Recolor(effect, tint, null);
            // The true argument includes particle systems on inactive children; Recolor above
            // skipped their renderers.
            foreach (ParticleSystem ps in effect.GetComponentsInChildren<ParticleSystem>(true))
            {
                bool hasTexture = false;
                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                if (r != null)
                {
                    Material[] mats = r.materials;
                    for (int i = 0; i < mats.Length; i++)
                        hasTexture |= TintMaterial(mats[i], tint);
                    r.materials = mats;
                }

                ParticleSystem.MainModule main = ps.main;
                // White over a tinted texture keeps the tint from being applied twice; an
                // untextured system takes the tint itself as its start colour.
                main.startColor = hasTexture ? Color.white : tint;
            }
        }

        /// <summary>
        /// Each pixel gets a brightness from weighted RGB, turned into a shade factor of 0.55 at
        /// black up to 1 at brightness 0.75 and above. The pixel then moves 90% towards tint times
        /// shade. Alpha is untouched. With the ice tint, red target is 209.1: a black pixel gets
        /// shade 0.55, target 115.0, result 103. A white pixel gets shade 1 (1.15 clamped), result
        /// 255 + 0.9 × (209.1 − 255) = 213.69, stored as 213.
        /// </summary>
        private static void TintPixels(Color32[] px, Color tint)
        {
            float tr = tint.r * 255f, tg = tint.g * 255f, tb = tint.b * 255f;
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                float luma = (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;
                float shade = Mathf.Clamp01(0.55f + 0.6f * luma);
                px[i].r = (byte)Mathf.Clamp(Mathf.Lerp(c.r, tr * shade, TintMix), 0, 255);
                px[i].g = (byte)Mathf.Clamp(Mathf.Lerp(c.g, tg * shade, TintMix), 0, 255);
                px[i].b = (byte)Mathf.Clamp(Mathf.Lerp(c.b, tb * shade, TintMix), 0, 255);
            }
        }

        // Tinted copy of a texture, scaled down to at most MaxTexture on its
        // longer side and cached per source texture and tint.
        private static readonly Dictionary<string, Texture2D> TextureCache =
            new Dictionary<string, Texture2D>();

        private static Texture2D TintedTexture(Texture src, Color tint)
        {
            // The key combines the source's instance id with the tint as hex RGB, so each source
            // is tinted once per colour. An entry whose texture was destroyed compares equal to
            // null and is rebuilt.
            string key = src.GetInstanceID() + "|" + ColorUtility.ToHtmlStringRGB(tint);
            Texture2D cached;
            if (TextureCache.TryGetValue(key, out cached) && cached != null)
                return cached;

            try
            {
                // A 2048x512 source gives scale 0.5 and 1024x256. Each side is at least 4 pixels.
                float scale = Mathf.Min(1f, (float)MaxTexture / Mathf.Max(src.width, src.height));
                int w = Mathf.Max(4, (int)(src.width * scale));
                int h = Mathf.Max(4, (int)(src.height * scale));
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0);
                // The blit into a temporary render texture scales the source on the GPU, so
                // ReadPixels can read it even when its pixels are not readable on the CPU.
                Graphics.Blit(src, rt);

                RenderTexture prev = RenderTexture.active;
                // ReadPixels reads from the active render texture; the previous one is restored
                // right after.
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);

                Color32[] px = tex.GetPixels32();
                TintPixels(px, tint);
                tex.SetPixels32(px);
                tex.wrapMode = src.wrapMode;
                tex.filterMode = FilterMode.Bilinear;
                // no CPU readback, keep only the GPU copy
                tex.Apply(true, true);

                TextureCache[key] = tex;
                return tex;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Queen hive texture: " + ex.Message);
                // On failure, TintMaterial falls back to setting _Color.
                return null;
            }
        }

        // Tinted copy of the sprite's area of its texture; null without
        // graphics or on failure.
        private static Sprite TintSprite(Sprite source, Color tint)
        {
            if (source == null || NoGraphics)
                return null;

            try
            {
                Texture2D src = source.texture;
                Rect sr = source.textureRect;
                // The whole texture, which may be a sprite atlas, is blitted at full size; only
                // the sprite's rectangle is read back.
                RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0);
                Graphics.Blit(src, rt);

                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                // The crop size is the sprite rectangle truncated to whole pixels, without
                // mipmaps.
                Texture2D crop = new Texture2D((int)sr.width, (int)sr.height, TextureFormat.RGBA32, false);
                crop.ReadPixels(new Rect(sr.x, sr.y, sr.width, sr.height), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);

                Color32[] px = crop.GetPixels32();
                TintPixels(px, tint);
                crop.SetPixels32(px);
                // Plain Apply keeps the CPU copy, unlike TintedTexture.
                crop.Apply();

                // The new sprite covers the whole crop with a centred pivot and the source's
                // pixels per unit.
                return Sprite.Create(crop, new Rect(0, 0, crop.width, crop.height),
                    new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Queen hive icon: " + ex.Message);
                return null;
            }
        }

        private static void NameAll(ZNetScene scene)
        {
            foreach (Kind k in Kinds)
            {
                // Null queens or hives, from skipped kinds, are ignored by Name.
                Name(scene, k.Queen);
                Name(scene, k.Hive);
            }
        }

        // Registers a prefab in the scene's prefab list and name table, and
        // remembers it by hash.
        private static void Name(ZNetScene scene, GameObject prefab)
        {
            if (prefab == null)
                return;

            // The ByHash entry is overwritten on every call, so it always points at the current
            // clone.
            ByHash[prefab.name.GetStableHashCode()] = prefab;

            // The Contains check keeps repeated calls from adding the same prefab twice.
            if (scene.m_prefabs != null && !scene.m_prefabs.Contains(prefab))
                scene.m_prefabs.Add(prefab);

            // m_namedPrefabs is reached by reflection. If the field is missing or of another type,
            // only the prefab list and ByHash are updated.
            FieldInfo fi = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            Dictionary<int, GameObject> named =
                fi != null ? fi.GetValue(scene) as Dictionary<int, GameObject> : null;
            if (named != null)
                named[prefab.name.GetStableHashCode()] = prefab;
        }

        private static Recipe MakeRecipe(Kind k)
        {
            // Returns null while any part is missing; AddToDb keeps k.Recipe null and tries again
            // on its next call.
            if (_workbench == null || k.Queen == null || k.QueenBeeDrop == null
                || k.OutputDrop == null)
                return null;

            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + k.QueenId;
            r.hideFlags = HideFlags.DontUnloadUnusedAsset | HideFlags.DontSave | HideFlags.HideAndDontSave;
            r.m_item = k.Queen.GetComponent<ItemDrop>();
            r.m_amount = 1;
            r.m_enabled = true;
            r.m_craftingStation = _workbench;
            r.m_minStationLevel = 1;
            // One Queen Bee plus MaterialAmount (10) of the hive's output item, at workbench level
            // 1, with nothing refunded.
            r.m_resources = new Piece.Requirement[]
            {
                new Piece.Requirement { m_resItem = k.QueenBeeDrop, m_amount = 1, m_amountPerLevel = 0, m_recover = false },
                new Piece.Requirement { m_resItem = k.OutputDrop, m_amount = MaterialAmount, m_amountPerLevel = 0, m_recover = false }
            };
            return r;
        }

        // Adds the queens to the DB items and, while enabled, their recipes;
        // while disabled the recipes are removed.
        internal static void AddToDb(ObjectDB db)
        {
            // Skipped before the build, and on DBs without the Hammer item, so the queens only go
            // into a DB that already holds the game's items.
            if (!_done || db == null || db.m_items == null || db.m_recipes == null
                // Only on a DB that already holds the vanilla items.
                || db.GetItemPrefab("Hammer") == null)
                return;

            bool items = false;
            foreach (Kind k in Kinds)
            {
                // Queens are added whether or not the setting is on, and only once per DB.
                if (k.Queen != null && !db.m_items.Contains(k.Queen))
                {
                    db.m_items.Add(k.Queen);
                    items = true;
                }
            }
            // UpdateRegisters runs only when at least one queen was added; if reflection did not
            // find it, the call is skipped.
            if (items && UpdateRegisters != null)
                UpdateRegisters.Invoke(db, null);

            bool on = Enabled;
            foreach (Kind k in Kinds)
            {
                if (k.Queen == null)
                    continue;
                // The recipe is made once and reused, so turning the setting on and off adds and
                // removes the same object; Contains keeps a single copy, and Remove does nothing
                // when it is absent.
                if (k.Recipe == null)
                    k.Recipe = MakeRecipe(k);
                if (k.Recipe == null)
                    continue;
                if (on && !db.m_recipes.Contains(k.Recipe))
                    db.m_recipes.Add(k.Recipe);
                else if (!on)
                    db.m_recipes.Remove(k.Recipe);
            }
        }

        internal static bool Enabled
        {
            // A missing config entry counts as enabled.
            get { return Plugin.Beehives == null || Plugin.Beehives.Value; }
        }

        // Applies a change of the setting to the DB, the hammer and the local
        // player.
        internal static void ApplySetting()
        {
            if (!_done || ObjectDB.instance == null)
                return;

            AddToDb(ObjectDB.instance);
            // The result is ignored here: RefreshKnown runs anyway, so the player also loses or
            // gains the recipes.
            TryRegisterHammer();

            Player p = Player.m_localPlayer;
            if (p != null)
                RefreshKnown(p);
        }

        // Adds the hives to the hammer's piece list while enabled and removes
        // them while disabled. Returns whether the list changed.
        internal static bool TryRegisterHammer()
        {
            if (!_done || ObjectDB.instance == null)
                return false;

            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            // Any missing link in the chain from Hammer item to piece table gives null and a false
            // return.
            PieceTable table = drop != null && drop.m_itemData != null
                && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_buildPieces : null;
            if (table == null || table.m_pieces == null)
                return false;

            bool on = Enabled;
            bool changed = false;

            foreach (Kind k in Kinds)
            {
                GameObject hive = k.Hive;
                if (hive == null)
                    continue;

                if (on && !table.m_pieces.Contains(hive))
                {
                    table.m_pieces.Add(hive);
                    changed = true;
                }
                else if (!on && table.m_pieces.Remove(hive))
                {
                    changed = true;
                }
            }
            // The OnSpawned postfix uses this result to decide whether the player's lists need
            // refreshing.
            return changed;
        }

        internal static void RefreshKnown(Player player)
        {
            try
            {
                // Both methods are found by reflection and skipped when missing. Exceptions are
                // only logged, so a setting change never throws from here.
                if (UpdateKnownRecipes != null)
                    UpdateKnownRecipes.Invoke(player, null);
                if (UpdateAvailablePieces != null)
                    UpdateAvailablePieces.Invoke(player, null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Queen hives refresh: " + ex.Message);
            }
        }

        // One entry per hive series. The output is the item the hive produces
        // instead of honey.
        private static readonly Kind[] Kinds = new[]
        {
            new Kind
            {
                // QueenId and HiveId become the clones' prefab names and hash keys. Output must be
                // an existing item prefab found by Find, or BuildKind skips the kind. The Kind
                // objects also hold the runtime results, so this array is the state every method
                // shares.
                QueenId = "sac_queen_ice",
                HiveId = "sac_hive_ice", Output = "Ice",
                QueenEn = "Ice Queen Bee", QueenDe = "Eis-Bienenkönigin",
                QueenDescEn = "A frozen queen bee, made from a Queen Bee and Ice at the workbench. An Ice Beehive needs her instead of a normal queen.",
                QueenDescDe = "Eine gefrorene Bienenkönigin, an der Werkbank aus einer Bienenkönigin und Eis hergestellt. Ein Eis-Bienenstock braucht sie statt einer normalen Königin.",
                HiveEn = "Ice Beehive", HiveDe = "Eis-Bienenstock",
                HiveDescEn = "A white beehive that makes ice instead of honey. Needs an Ice Queen Bee.",
                HiveDescDe = "Ein weißer Bienenstock, der Eis statt Honig herstellt. Braucht eine Eis-Bienenkönigin.",
                Tint = new Color(0.82f, 0.93f, 1f)                           // pale blue
            },
            new Kind
            {
                QueenId = "sac_queen_jelly",
                HiveId = "sac_hive_jelly", Output = "RoyalJelly",
                QueenEn = "Royal Jelly Queen Bee", QueenDe = "Gelée-Royale-Bienenkönigin",
                QueenDescEn = "A golden queen bee, made from a Queen Bee and Royal Jelly at the workbench. A Royal Jelly Beehive needs her instead of a normal queen.",
                QueenDescDe = "Eine goldene Bienenkönigin, an der Werkbank aus einer Bienenkönigin und Gelée Royale hergestellt. Ein Gelée-Royale-Bienenstock braucht sie statt einer normalen Königin.",
                HiveEn = "Royal Jelly Beehive", HiveDe = "Gelée-Royale-Bienenstock",
                HiveDescEn = "A yellow beehive that makes royal jelly instead of honey. Needs a Royal Jelly Queen Bee.",
                HiveDescDe = "Ein gelber Bienenstock, der Gelée Royale statt Honig herstellt. Braucht eine Gelée-Royale-Bienenkönigin.",
                Tint = new Color(1f, 0.84f, 0.28f)                           // golden yellow
            },
            new Kind
            {
                QueenId = "sac_queen_crystal",
                HiveId = "sac_hive_crystal", Output = "Crystal",
                QueenEn = "Crystal Queen Bee", QueenDe = "Kristall-Bienenkönigin",
                QueenDescEn = "A violet queen bee, made from a Queen Bee and Crystal at the workbench. A Crystal Beehive needs her instead of a normal queen.",
                QueenDescDe = "Eine violette Bienenkönigin, an der Werkbank aus einer Bienenkönigin und Kristall hergestellt. Ein Kristall-Bienenstock braucht sie statt einer normalen Königin.",
                HiveEn = "Crystal Beehive", HiveDe = "Kristall-Bienenstock",
                HiveDescEn = "A violet beehive that makes crystal instead of honey. Needs a Crystal Queen Bee.",
                HiveDescDe = "Ein violetter Bienenstock, der Kristall statt Honig herstellt. Braucht eine Kristall-Bienenkönigin.",
                Tint = new Color(0.72f, 0.62f, 1f)                           // violet
            },
        };

        /// <summary>
        /// Looked up once when the class is initialised; each is null if the method does not exist,
        /// and every caller checks for that.
        /// </summary>
        private static readonly MethodInfo UpdateRegisters =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        private static readonly MethodInfo UpdateKnownRecipes =
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
        private static readonly MethodInfo UpdateAvailablePieces =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

        /// <summary>
        /// Maps the stable hash of each registered clone's name to the clone; only Name writes to
        /// it.
        /// </summary>
        private static readonly Dictionary<int, GameObject> ByHash =
            new Dictionary<int, GameObject>();

        private sealed class Kind
        {
            /// <summary>
            /// Static setup: prefab names and the name of the output item.
            /// </summary>
            public string QueenId, HiveId, Output;
            public string QueenEn, QueenDe, QueenDescEn, QueenDescDe;
            public string HiveEn, HiveDe, HiveDescEn, HiveDescDe;
            public Color Tint;

            /// <summary>
            /// Runtime results: Queen and Hive are set by BuildKind, Hive falls back to null when
            /// its components are missing, and Recipe is set by AddToDb through MakeRecipe.
            /// </summary>
            public GameObject Queen, Hive;
            public ItemDrop OutputDrop, QueenBeeDrop;
            public Recipe Recipe;
        }
    }

    // Builds and registers the prefabs when the scene starts.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneQueenHivePatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            // Runs after each ZNetScene.Awake; the first one where both templates exist builds the
            // clones.
            QueenHives.RegisterForScene(__instance);
        }
    }

    // Re-adds the queens and recipes to a DB copied from elsewhere.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDbQueenHivePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            // AddToDb returns unless the build is done and this DB holds the Hammer item.
            QueenHives.AddToDb(__instance);
        }
    }

    // When the local player spawns, the hives are registered and added to the
    // hammer.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerQueenHivePatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the player object owned by this client goes on.
            if (__instance == null || !__instance.IsOwner())
                return;

            if (ZNetScene.instance != null)
                QueenHives.RegisterForScene(ZNetScene.instance);

            QueenHives.AddToDb(ObjectDB.instance);
            // The player's recipe and piece lists are refreshed only when the hammer's list
            // actually changed.
            if (QueenHives.TryRegisterHammer())
                QueenHives.RefreshKnown(__instance);
        }
    }
}
