// The host's part, as the game and its mod loader play it: a world starts, the loader loads the
// plug-in, the game's prefab registry wakes, and the engine runs for three seconds.
using System;
using BelsaNix;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

ZNetScene registry = World.Start();
Chainloader.LoadPlugin(typeof(Plugin));
registry.gameObject.SetActive(true);
Engine.Step(3f);

Console.WriteLine("Hammer pieces:");
foreach (GameObject prefab in PieceManager.Instance.GetPieceTable("Hammer").m_pieces)
{
    Piece piece = prefab.GetComponent<Piece>();
    var cost = string.Join(", ", Array.ConvertAll(piece.m_resources, r => r.m_amount + " " + r.m_resItem.name));
    Console.WriteLine("  " + piece.m_name + " (" + prefab.name + "): " + cost);
}
