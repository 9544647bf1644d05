using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ForagersGarden.Tests
{
    // The plug-in keeps what it built for the whole process, so every test shares one started game.
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    // Loaded by the loader stand-in from its DLL and started as the host does it.
    public sealed class GameFixture
    {
        public GameFixture()
        {
            Plugin = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "ForagersGarden.dll")).Single();
            Game.Start();
        }

        public BaseUnityPlugin Plugin { get; }

        public ConfigEntry<bool> Setting(string key) => (ConfigEntry<bool>)Plugin.Config[key];

        // Changes a setting for the length of the check, as a configuration screen does, and puts it back.
        public void With(string key, bool value, Action check)
        {
            ConfigEntry<bool> entry = Setting(key);
            bool was = entry.Value;
            entry.Value = value;
            try
            {
                check();
            }
            finally
            {
                entry.Value = was;
            }
        }

        // A component whose Awake has not run, as on an object the game has not started yet.
        public static T Inactive<T>() where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            return go.AddComponent<T>();
        }

        public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);
        public static T Item<T>(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<T>();
        public static List<GameObject> Pieces(string tool) => Item<ItemDrop>(tool).m_itemData.m_shared.m_buildPieces.m_pieces;
        public static string Cost(Piece.Requirement[] resources) => string.Join(", ", resources.Select(r => r.m_amount + " " + r.m_resItem.name + (r.m_recover ? " returned" : "")));
        public static Color32 Pixel(Texture texture) => ((Texture2D)texture).GetPixels32()[0];
    }
}
