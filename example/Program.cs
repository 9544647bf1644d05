// The host's part: the loader stand-in loads the plug-in from its DLL, the game stand-in starts its world and
// the local player spawns; then it prints what a player would see. Each argument Key=value then sets that
// setting, as a configuration screen would, and everything is printed again.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

BaseUnityPlugin plugin = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "ForagersGarden.dll"))[0];
Game.Start();
Print();
if (args.Length == 0)
    return;
foreach (string arg in args)
{
    string[] pair = arg.Split('=', 2);
    ConfigEntryBase entry = plugin.Config[pair[0]];
    entry.BoxedValue = Convert.ChangeType(pair[1], entry.SettingType);
    Console.WriteLine($"\n{pair[0]} = {entry.BoxedValue}");
}
Print();

static string Cost(Piece.Requirement[] resources)
    => string.Join(", ", resources.Select(r => r.m_amount + " " + r.m_resItem.m_itemData.m_shared.m_name));

static void Print()
{
    foreach (string tool in new[] { "Cultivator", "Hammer" })
    {
        Console.WriteLine($"\n{tool}:");
        foreach (GameObject go in ObjectDB.instance.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces)
        {
            Piece piece = go.GetComponent<Piece>();
            Console.WriteLine($"  {go.name,-32} {piece.m_name,-34} {Cost(piece.m_resources)}");
        }
    }
    Console.WriteLine("\nRecipes:");
    foreach (Recipe r in ObjectDB.instance.m_recipes)
        Console.WriteLine($"  {r.m_item.m_itemData.m_shared.m_name} from {Cost(r.m_resources)} at {r.m_craftingStation.name}");

    Player player = Player.m_localPlayer;
    Console.WriteLine($"\nThe player knows {player.m_knownRecipes.Count} recipes and {player.m_availablePieces.Count} pieces.");
    GameObject sapling = ZNetScene.instance.GetPrefab("sapling_sac_bush_raspberry");
    GameObject ghost = player.SetSelectedPiece(sapling);
    var shown = new[] { "healthy", "unhealthy", "healthy_grown", "unhealthy_grown" }.Where(v => ghost.transform.Find(v).gameObject.activeSelf);
    Console.WriteLine($"Placing {sapling.name}: {sapling.GetComponent<Piece>().m_description}");
    Console.WriteLine($"Its ghost shows: {string.Join(", ", shown)}");
}
