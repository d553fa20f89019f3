/*
 * Tests that loading the plugin through the test host binds its default settings, applies its
 * Harmony patches, registers its five hammer pieces with their costs and parts, and removes the
 * patches once the plugin object is destroyed. The periodic tick is checked by placing a filled
 * bin, moving the player away and advancing the engine clock. A layout whose source mod is absent
 * is expected to be skipped, with a problem naming that mod.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BelsaNix.Tests;

public class LoadTests
{
    /// <summary>
    /// A method counts as patched only when Harmony returns patch info whose owners include the
    /// plugin GUID; null info from an unpatched method compares as false.
    /// </summary>
    private static bool Patched(System.Reflection.MethodBase method) =>
        Harmony.GetPatchInfo(method)?.Owners.Contains(Plugin.PluginGuid) == true;

    [Fact]
    public void LoadBindsSettingsPatchesTheGameAndTicksUntilUnloaded()
    {
        var host = new Host();
        Assert.Equal("", host.Plugin.Config["Bulk bin", "Extra items"].BoxedValue);
        Assert.Equal(2, host.Plugin.Config["Bulk bin fill display", "Visible layers"].BoxedValue);
        Assert.Equal(2f, host.Plugin.Config["Woodpile rack fill display", "Stack top"].BoxedValue);
        Assert.Equal(true, host.Plugin.Config["No-build space", "Keep space above free"].BoxedValue);
        Assert.Equal("", host.Plugin.Config["Cabinets", "Blocked items"].BoxedValue);
        var methods = new System.Reflection.MethodBase[]
        {
            AccessTools.Method(typeof(Container), "SetInUse"), AccessTools.Method(typeof(Player), "UpdatePlacementGhost"),
            AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(GameObject), typeof(int) }),
            AccessTools.Method(typeof(InventoryGrid), "UpdateInventory"),
        };
        // Each of the four targets must carry this plugin's patch right after loading, and the
        // same list is checked again after teardown.
        Assert.All(methods, m => Assert.True(Patched(m)));

        // The 2 s tick hides the pile of a bin the player has walked away from.
        GameObject bin = Host.Place(EP_BulkBin.PrefabName, Vector3.zero);
        Host.Inventory(bin).AddItem(Host.Item("Stone"), 10);
        host.Player.transform.position = new Vector3(100f, 0f, 0f);
        // Stepping 2.1 s puts the clock just past one tick while the player stands 100 units from
        // the bin at the origin.
        Engine.Step(2.1f);
        Assert.False(bin.transform.Find("EP_Fill").gameObject.activeSelf);

        Object.Destroy(host.Plugin);
        // Unity defers Destroy to the end of a frame, so a short step is needed before the
        // unpatching can be seen.
        Engine.Step(0.1f);
        Assert.All(methods, m => Assert.False(Patched(m)));
    }

    [Fact]
    public void EveryLayoutIsInTheHammerWithIconCostAndItsParts()
    {
        new Host();
        List<GameObject> pieces = Jotunn.Managers.PieceManager.Instance.GetPieceTable("Hammer").m_pieces;
        Assert.Equal(new[] { "EP_Armor_Display", "EP_Bulk_Storage_Bin", "EP_Large_Cabinet", "EP_Small_Cabinet", "EP_Woodpile_Rack" },
            pieces.Select(p => p.name).OrderBy(n => n));
        Assert.All(pieces, p => Assert.NotNull(p.GetComponent<Piece>().m_icon));

        Piece display = Host.Prefab("EP_Armor_Display").GetComponent<Piece>();
        Assert.Equal("Armor Display", display.m_name);
        // 5 Wood and 3 FineWood at a cost factor of 0.5, rounded up.
        Assert.Equal(new[] { "Wood 3", "FineWood 2" }, display.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
        // Passing true includes inactive children, so both stands are found even if one is
        // disabled.
        Assert.Equal(new[] { 100, 101 }, display.GetComponentsInChildren<EPItemStand>(true).Select(s => s.Index));

        GameObject bin = Host.Prefab(EP_BulkBin.PrefabName);
        Container box = bin.GetComponent<Container>();
        Assert.Equal((5, 2, "Bulk Storage Bin"), (box.m_width, box.m_height, box.m_name));
        Assert.NotNull(bin.GetComponent<EP_BulkBin>());
        Assert.NotNull(bin.GetComponent<EP_BulkBinFill>());
        EP_NoBuildVolume volume = bin.GetComponent<EP_NoBuildVolume>();
        Assert.True(volume.Width > 0f && volume.Depth > 0f && volume.TopY > 0f);

        Container cabinet = Host.Prefab(EP_Cabinet.LargeName).GetComponent<Container>();
        Assert.Equal((3, 2), (cabinet.m_width, cabinet.m_height));
    }

    [Fact]
    public void ALayoutFromAModThatIsNotLoadedIsSkipped()
    {
        new Host();
        var data = new BakedPrefab
        {
            name = "EP_Borrowed",
            sources = new List<BakedSource> { new() { guid = "someone.missing", name = "Missing Mod" } }
        };
        var problems = new List<string>();
        // Host.Prefab serves as the prefab lookup, and the skip reason is read from the returned
        // summary while details go into problems.
        string summary = PrefabBuilder.BuildPiece(new GameObject("EP_Borrowed"), data, Host.Prefab, problems);
        Assert.Equal("skipped, a required mod is not loaded", summary);
        Assert.Contains(problems, p => p.Contains("Missing Mod") && p.Contains("someone.missing"));
    }
}
