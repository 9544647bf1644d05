using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace ForagersGarden
{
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
}
