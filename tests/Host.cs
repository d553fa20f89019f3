using System.Linq;
using BelsaNix;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelsaNix.Tests;

/// <summary>Starts a world and loads the plug-in the way the example's host does.</summary>
internal sealed class Host
{
    public readonly Plugin Plugin;
    public readonly Player Player;

    public Host()
    {
        ZNetScene registry = World.Start();
        Plugin = (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
        registry.gameObject.SetActive(true);
        Engine.Step(1f);
        Player = Player.m_localPlayer;
    }

    public void Set(string section, string key, object value) => Plugin.Config[section, key].BoxedValue = value;

    public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

    /// <summary>Places a piece as the game does once the player builds it.</summary>
    public static GameObject Place(string name, Vector3 position, float yaw = 0f)
    {
        GameObject go = Object.Instantiate(Prefab(name), position, Quaternion.Euler(0f, yaw, 0f));
        Engine.Step(0.5f);
        return go;
    }

    public static Inventory Inventory(GameObject piece) => piece.GetComponent<Container>().GetInventory();

    public static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);

    /// <summary>Runs the game's placement update for the selected hammer piece aimed at a point.</summary>
    public Player.PlacementStatus Ghost(string piece, Vector3 at, int rotation = 0)
    {
        PieceTable table = Player.m_buildPieces;
        table.m_selected = table.m_pieces.FindIndex(p => p.name == piece);
        Player.m_aimPoint = at;
        Player.m_placeRotation = rotation;
        AccessTools.Method(typeof(Player), "UpdatePlacementGhost").Invoke(Player, new object[] { false });
        return Traverse.Create(Player).Field<Player.PlacementStatus>("m_placementStatus").Value;
    }

    public GameObject GhostObject => Traverse.Create(Player).Field<GameObject>("m_placementGhost").Value;
}
