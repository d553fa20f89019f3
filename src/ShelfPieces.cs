/*
 * Turns each JSON layout embedded in the assembly into a hammer piece once Jotunn reports that the
 * game's prefabs exist. Hook only subscribes. Register reads every .json resource and hands it to
 * AddPiece. AddPiece builds the prefab through PrefabBuilder, logs its problems, drops it when
 * required mods are absent, adds storage parts by layout name, renders an icon and registers the
 * piece with its scaled cost.
 */
using System.Collections.Generic;
using System.IO;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BelsaNix;

// Registers the pieces built from the embedded layouts, once the game's prefabs can be copied from.
internal static class ShelfPieces
{
    internal static void Hook()
    {
        // Must run before Jotunn raises the event, or Register never runs and no layout becomes a
        // piece.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    private static void Register()
    {
        // The pieces are made once, even if the event is raised again.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        var assembly = typeof(ShelfPieces).Assembly;
        foreach (string resource in assembly.GetManifestResourceNames())
        {
            if (!resource.EndsWith(".json")) continue;
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource));
            AddPiece(PrefabBuilder.Load(reader.ReadToEnd()));
        }
    }

    private static void AddPiece(BakedPrefab data)
    {
        GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(data.name, false);
        var problems = new List<string>();
        // BuildPiece fills problems and looks up game prefabs through GetPrefab; each problem is
        // then logged as a warning under the layout name.
        string summary = PrefabBuilder.BuildPiece(prefab, data, PrefabManager.Instance.GetPrefab, problems);
        Plugin.Log.LogInfo(summary);
        foreach (string problem in problems) Plugin.Log.LogWarning(data.name + ": " + problem);
        // The check follows building and logging, so a skipped layout still reports its problems;
        // its prefab is then destroyed and never registered.
        if (!PrefabBuilder.RequiredModsLoaded(data, null))
        {
            Object.Destroy(prefab);
            return;
        }

        // "EP_Bulk_Storage_Bin" shows as "Bulk Storage Bin".
        string displayName = data.name.Substring(data.name.StartsWith("EP_") ? 3 : 0).Replace('_', ' ');
        AddStorage(prefab, data.name, displayName);

        // No icon block, or a size of zero or less, gives a 64 by 64 render; a size of 128 gives
        // 128 by 128.
        int size = data.icon != null && data.icon.size > 0 ? data.icon.size : 64;
        Sprite icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
        {
            Rotation = PrefabBuilder.IconRotation(data),
            Width = size,
            Height = size
        });

        var requirements = new List<RequirementConfig>();
        // A null list gives a piece with no requirements. Each amount is scaled by costFactor and
        // rounded up, so 5 at a factor of 0.5 costs 3.
        foreach (BakedItem cost in data.cost ?? new List<BakedItem>())
            requirements.Add(new RequirementConfig(cost.item, Mathf.CeilToInt(cost.amount * data.costFactor)));

        PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig
        {
            Name = displayName,
            PieceTable = "Hammer",
            Category = "Furniture",
            Icon = icon,
            Requirements = requirements.ToArray()
        }));
    }

    // The parts that make a layout a store, chosen by its name.
    private static void AddStorage(GameObject prefab, string name, string displayName)
    {
        switch (name)
        {
            case EP_BulkBin.PrefabName:
                AddContainer(prefab, displayName, 5, 2);
                prefab.AddComponent<EP_BulkBin>();
                prefab.AddComponent<EP_BulkBinFill>();
                AddNoBuildVolume(prefab);
                break;
            case EP_WoodRackFill.PrefabName:
                AddContainer(prefab, displayName, 8, 4);
                prefab.AddComponent<EP_BulkBin>().WoodRack = true;
                prefab.AddComponent<EP_WoodRackFill>();
                AddNoBuildVolume(prefab);
                break;
            case EP_Cabinet.SmallName:
            case EP_Cabinet.LargeName:
                // One grid slot per stand cell.
                int columns = 0, rows = 0;
                // Inactive stands count too. The grid is as wide and tall as the largest column
                // and row reported, so cells up to (3, 2) give a 3 by 2 grid; stands without a
                // cell are skipped.
                foreach (EPItemStand stand in prefab.GetComponentsInChildren<EPItemStand>(true))
                {
                    if (!stand.TryGetCell(out int column, out int row)) continue;
                    columns = Mathf.Max(columns, column);
                    rows = Mathf.Max(rows, row);
                }
                AddContainer(prefab, displayName, columns, rows);
                prefab.AddComponent<EP_Cabinet>();
                break;
        }
    }

    private static void AddContainer(GameObject prefab, string displayName, int width, int height)
    {
        var container = prefab.AddComponent<Container>();
        container.m_name = displayName;
        container.m_width = width;
        container.m_height = height;
    }

    // The free space starts at the top of the piece's colliders and covers their footprint.
    private static void AddNoBuildVolume(GameObject prefab)
    {
        // The box starts as a point at the pivot, so it always holds the pivot: colliders spanning
        // heights 0.5 to 1.5 above a pivot at 0 give TopY 1.5 and a box reaching down to 0.
        var bounds = new Bounds(prefab.transform.position, Vector3.zero);
        foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
            bounds.Encapsulate(c.bounds);
        var volume = prefab.AddComponent<EP_NoBuildVolume>();
        volume.Width = bounds.size.x;
        volume.Depth = bounds.size.z;
        volume.TopY = bounds.max.y - prefab.transform.position.y;
    }
}
