// Stand-in for the game, not the game itself: its global types that the plug-in names, with the members
// that the plug-in and the host call, and Game.Start, which builds a small world in the game's order (the
// item database, then the scene, then the local player spawns) holding every prefab and item that the
// plug-in looks up by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public readonly List<Recipe> m_knownRecipes = new List<Recipe>();
    public readonly List<GameObject> m_availablePieces = new List<GameObject>();
    private GameObject m_selectedPiece;
    private GameObject m_placementGhost;

    public bool IsOwner() => this == m_localPlayer;

    public void OnSpawned()
    {
        UpdateKnownRecipesList();
        UpdateAvailablePiecesList();
    }

    // Selects a piece for placement, as picking it from the build menu does; returns its ghost.
    public GameObject SetSelectedPiece(GameObject piece)
    {
        m_selectedPiece = piece;
        SetupPlacementGhost();
        return m_placementGhost;
    }

    private void SetupPlacementGhost()
    {
        Object.Destroy(m_placementGhost);
        m_placementGhost = Object.Instantiate(m_selectedPiece);
        m_placementGhost.name = m_selectedPiece.name;
        m_placementGhost.layer = LayerMask.NameToLayer("ghost");
    }

    private void UpdateKnownRecipesList()
    {
        m_knownRecipes.Clear();
        m_knownRecipes.AddRange(ObjectDB.instance.m_recipes.Where(r => r.m_enabled));
    }

    // The pieces of every tool's piece table.
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            PieceTable table = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (table != null)
                m_availablePieces.AddRange(table.m_pieces);
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public GameObject m_hideWhenPicked;
    public bool m_defaultPicked;
    public float m_respawnTimeInitMin, m_respawnTimeInitMax;
}

public class Plant : MonoBehaviour
{
    public string m_name = "";
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growTime, m_growTimeMax, m_growRadius, m_minScale = 1f, m_maxScale = 1f;
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public GameObject m_healthy, m_unhealthy, m_healthyGrown, m_unhealthyGrown;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_groundOnly, m_cultivatedGroundOnly, m_noInWater, m_canBeRemoved = true;

    public enum PieceCategory { Misc }

    [Flags]
    public enum UsageTagFlags { None = 0, Garden = 1 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_hideAdvancedMenu;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
}

public class Beehive : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_honeyItem;
    public GameObject m_beeEffect;
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { Meadows = 1, All = -1 }
}

public class Destructible : MonoBehaviour
{
}

public class StaticPhysics : MonoBehaviour
{
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same number in every run.
    public static int GetStableHashCode(this string s)
    {
        uint hash = 2166136261;
        foreach (char c in s)
            hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public sealed class Localization
{
    public static readonly Localization instance = new Localization();

    public string GetSelectedLanguage() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "German" : "English";
}

public static class Game
{
    private static readonly string[] Wild = { "RaspberryBush", "BlueberryBush", "CloudberryBush", "LingonberryBush", "Pickable_Dandelion", "Pickable_Thistle", "Pickable_Fiddlehead", "Pickable_SmokePuff" };
    private static readonly string[] Harvest = { "Raspberries", "Blueberries", "Cloudberries", "Lingonberries", "Dandelion", "Thistle", "Fiddlehead", "Smoke puff" };
    private static readonly string[] Trees = { "Beech1", "Birch1", "Birch1_aut", "Oak1", "FirTree", "FirTree_big", "Pinetree_01", "Pinetree_Snow", "Pinetree_Snow_dead", "SnowFirTree", "SnowFirTree 2", "AshlandsTree1", "AshlandsTree3", "AshlandsTree4", "AshlandsTree5", "AshlandsTree6" };
    private static readonly string[] Items = { "Wood", "Ice", "RoyalJelly", "Crystal", "QueenBee", "BeechSeeds", "BirchSeeds", "Acorn", "FirCone", "FirConeFrost", "PineCone" };
    private static readonly string[] ItemNames = { "Wood", "Ice", "Royal jelly", "Crystal", "Queen Bee", "Beech seeds", "Birch seeds", "Acorn", "Fir cone", "Frost fir cone", "Pine cone" };

    // Prefabs are kept under an inactive holder, so they stay inert as the game's assets do.
    private static GameObject _assets;

    public static void Start()
    {
        _assets = new GameObject("_Prefabs");
        _assets.SetActive(false);
        var items = Items.Select((id, i) => Item(id, ItemNames[i])).ToList();
        ItemDrop wood = items[0].GetComponent<ItemDrop>(), queenBee = items[4].GetComponent<ItemDrop>();

        var prefabs = new List<GameObject> { Sapling() };
        for (int i = 0; i < Wild.Length; i++)
        {
            GameObject harvest = Item(Harvest[i].Replace(" ", ""), Harvest[i]);
            items.Add(harvest);
            prefabs.Add(WildPlant(Wild[i], harvest, i < 4));
        }
        prefabs.AddRange(Trees.Select(Tree));
        GameObject workbench = Prefab("piece_workbench");
        workbench.AddComponent<CraftingStation>();
        workbench.AddComponent<Piece>().m_name = "Workbench";
        prefabs.Add(workbench);
        prefabs.Add(Beehive(wood, queenBee));

        items.Add(Tool("Hammer", workbench, prefabs.Last()));
        items.Add(Tool("Cultivator", prefabs[0]));
        items.Last().GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_hideAdvancedMenu = true;

        ObjectDB db = Inactive<ObjectDB>("_GameMain");
        db.m_items.AddRange(items);
        db.gameObject.SetActive(true);
        ZNetScene scene = Inactive<ZNetScene>("_NetScene");
        scene.m_prefabs.AddRange(prefabs);
        scene.gameObject.SetActive(true);
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.OnSpawned();
    }

    // Filled while inactive, so that Awake finds its fields set, as the game's saved objects have them.
    private static T Inactive<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    private static GameObject Prefab(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent ?? _assets.transform, false);
        if (parent == null)
            go.AddComponent<ZNetView>();
        return go;
    }

    private static Texture2D Texture(Color32 colour)
    {
        var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        texture.SetPixels32(Enumerable.Repeat(colour, 64).ToArray());
        return texture;
    }

    private static Sprite Icon(Color32 colour) => Sprite.Create(Texture(colour), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f);

    // A visible part with a textured material.
    private static GameObject Model<T>(string name, Transform parent, Color32 colour) where T : Renderer
    {
        GameObject go = Prefab(name, parent);
        go.AddComponent<T>().sharedMaterials = new[] { new Material("_MainTex", "_Color") { mainTexture = Texture(colour) } };
        return go;
    }

    private static GameObject Item(string id, string name)
    {
        GameObject go = Prefab(id);
        ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_icons = new[] { Icon(new Color32(100, 255, 255, 255)) };
        return go;
    }

    private static GameObject Tool(string id, params GameObject[] pieces)
    {
        GameObject tool = Item(id, id);
        PieceTable table = Prefab("_" + id + "PieceTable").AddComponent<PieceTable>();
        table.m_pieces.AddRange(pieces);
        tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        return tool;
    }

    // The carrot sapling: a plant piece whose four stage views each show a carrot; only the young
    // healthy one is active.
    private static GameObject Sapling()
    {
        GameObject go = Prefab("sapling_carrot");
        go.AddComponent<Piece>().m_name = "Carrot";
        go.AddComponent<Destructible>();
        go.AddComponent<StaticPhysics>();
        go.AddComponent<Collider>();
        Plant plant = go.AddComponent<Plant>();
        plant.m_name = "Carrot";
        GameObject[] views = new[] { "healthy", "unhealthy", "healthy_grown", "unhealthy_grown" }.Select(name =>
        {
            GameObject view = Prefab(name, go.transform);
            view.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            view.transform.localRotation = Quaternion.Euler(0f, 40f, 0f);
            view.SetActive(name == "healthy");
            Model<Renderer>("carrot", view.transform, new Color32(230, 120, 30, 255));
            return view;
        }).ToArray();
        plant.m_healthy = views[0];
        plant.m_unhealthy = views[1];
        plant.m_healthyGrown = views[2];
        plant.m_unhealthyGrown = views[3];
        return go;
    }

    // A bush hides its berries when picked and stays; a herb hides as a whole.
    private static GameObject WildPlant(string name, GameObject harvest, bool bush)
    {
        GameObject go = Prefab(name);
        go.transform.localScale = new Vector3(1.2f, 1.2f, 1.2f);
        go.AddComponent<Collider>();
        Pickable pick = go.AddComponent<Pickable>();
        pick.m_itemPrefab = harvest;
        pick.m_respawnTimeMinutes = bush ? 300f : 240f;
        Model<Renderer>("plant", go.transform, new Color32(40, 140, 40, 255));
        pick.m_hideWhenPicked = bush ? Model<Renderer>("berries", go.transform, new Color32(200, 30, 60, 255)) : go;
        return go;
    }

    private static GameObject Tree(string name)
    {
        GameObject go = Prefab(name);
        go.transform.localScale = new Vector3(2f, 2f, 2f);
        go.AddComponent<Destructible>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<LODGroup>();
        Model<Renderer>("trunk", go.transform, new Color32(90, 60, 30, 255)).AddComponent<Collider>();
        Prefab("viewblock", go.transform).AddComponent<Collider>();
        return go;
    }

    // The hive costs wood and a Queen Bee; its bees are a particle effect.
    private static GameObject Beehive(ItemDrop wood, ItemDrop queenBee)
    {
        GameObject go = Prefab("piece_beehive");
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "Beehive";
        piece.m_icon = Icon(new Color32(180, 140, 60, 255));
        piece.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = wood, m_amount = 10 },
            new Piece.Requirement { m_resItem = queenBee, m_amount = 1 },
        };
        Beehive hive = go.AddComponent<Beehive>();
        hive.m_name = "Beehive";
        Model<Renderer>("hive", go.transform, new Color32(180, 140, 60, 255));
        hive.m_beeEffect = Model<ParticleSystemRenderer>("bees", go.transform, new Color32(250, 220, 60, 255));
        ParticleSystem.MainModule main = hive.m_beeEffect.AddComponent<ParticleSystem>().main;
        main.startColor = new Color(1f, 0.85f, 0.2f);
        return go;
    }
}
