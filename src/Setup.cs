using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ForagersGarden
{
    // The plug-in the loader starts: binds the settings, hooks their changes and applies the patches.
    [BepInPlugin(Guid, "Forager's Garden", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "sac.foragersgarden";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> HerbsRegrow;
        internal static ConfigEntry<bool> CultivatorPlants;
        internal static ConfigEntry<bool> Beehives;
        internal static ConfigEntry<bool> DecorTrees;

        private void Awake()
        {
            Log = Logger;
            HerbsRegrow = Config.Bind("General", "HerbsRegrow", false,
                "Picked herbs come back like the wild plant; off, they do not regrow.");
            CultivatorPlants = Config.Bind("General", "CultivatorPlants", true,
                "Wild berry bushes and herbs as saplings on the Cultivator.");
            Beehives = Config.Bind("General", "Beehives", true,
                "The ice, royal jelly and crystal beehives on the Hammer and their queens at the workbench.");
            DecorTrees = Config.Bind("General", "DecorTrees", true,
                "Decoration trees in three sizes on the Cultivator.");

            HerbsRegrow.SettingChanged += (s, e) => WildCrops.ApplyHerbSetting();
            CultivatorPlants.SettingChanged += (s, e) => RefreshKnown(WildCrops.TryRegisterCultivator());
            Beehives.SettingChanged += (s, e) => QueenHives.ApplySetting();
            DecorTrees.SettingChanged += (s, e) => RefreshKnown(TreeDecor.TryRegisterCultivator());

            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        // The local player's known pieces are rebuilt only when a table changed.
        private static void RefreshKnown(bool changed)
        {
            if (changed && Player.m_localPlayer != null)
            {
                QueenHives.RefreshKnown(Player.m_localPlayer);
            }
        }
    }

    // Every shown text in English, or in German when the game's language is German.
    internal static class Loc
    {
        internal static string T(string en, string de)
        {
            return Localization.instance.GetSelectedLanguage() == "German" ? de : en;
        }
    }

    // Registers the wild crops when the scene starts.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneWildCropsPatch
    {
        /// <summary>
        /// On a client this can run before the carrot sapling exists; Build then returns and the
        /// spawn patch tries again.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            WildCrops.RegisterForScene(__instance);
        }
    }

    // When the local player spawns, the wild crops are registered and added to the
    // cultivator; if its table changed, the known pieces are refreshed.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerWildCropsTablePatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the locally owned player updates the cultivator and its known pieces.
            if (__instance == null || !__instance.IsOwner())
            {
                return;
            }
            if (ZNetScene.instance != null)
            {
                WildCrops.RegisterForScene(ZNetScene.instance);
            }
            // The known pieces are refreshed only when the cultivator table actually changed.
            if (!WildCrops.TryRegisterCultivator())
            {
                return;
            }
            QueenHives.RefreshKnown(__instance);
        }
    }

    // The network code finds prefabs by hash; the built ones are served where the scene has none.
    [HarmonyPatch(typeof(ZNetScene), "GetPrefab", typeof(int))]
    internal static class ZNetScenePrefabHashPatch
    {
        private static void Postfix(int hash, ref GameObject __result)
        {
            if (__result != null)
            {
                return;
            }
            __result = WildCrops.PrefabForHash(hash);
            if (__result == null)
            {
                __result = QueenHives.PrefabForHash(hash);
            }
            if (__result == null)
            {
                __result = TreeDecor.PrefabForHash(hash);
            }
        }
    }
}
