/*
 * Runs the bulk bin and woodpile rack through a fresh Host per test. Each test places pieces,
 * fills and empties them, changes settings with host.Set, and moves the clock with Engine.Step
 * before each check. The helpers read results off the piece's children: shown pieces under
 * EP_Fill, enabled boxes on EP_PileCollision, the EP_PileHover box and the nameplate text.
 * Refusals land in host.Player.m_lastMessage, which speaks at most once a second.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BelsaNix.Tests;

public class BinTests
{
    private const string Rack = EP_WoodRackFill.PrefabName;

    // Pieces a redraw replaced go at the end of the engine step, as Destroy does.
    private static int Shown(GameObject piece)
    {
        Engine.Step(0.1f);
        // Enumerating a Transform yields its direct children only, and activeSelf ignores whether
        // EP_Fill itself is shown, so a pile hidden by distance still reports its pieces.
        return piece.transform.Find("EP_Fill").Cast<Transform>().Count(t => t.gameObject.activeSelf);
    }

    private static int Boxes(GameObject piece) =>
        piece.transform.Find("EP_PileCollision").GetComponents<BoxCollider>().Count(b => b.enabled);

    private static bool Hover(GameObject piece) => piece.transform.Find("EP_PileHover").GetComponent<BoxCollider>().enabled;

    private static string Sign(GameObject piece)
    {
        Engine.Step(1.1f);
        // The 1.1 s step runs before the read, and GetComponentInChildren then takes the first
        // active nameplate, depth first.
        return piece.GetComponentInChildren<EPNameplate>().Widget.text;
    }

    [Fact]
    public void BinTakesOneListedKindAtATime()
    {
        var host = new Host();
        Inventory bin = Host.Inventory(Host.Place(EP_BulkBin.PrefabName, Vector3.zero));
        Assert.True(bin.AddItem(Host.Item("Stone"), 10));
        Assert.True(bin.AddItem(Host.Item("Stone"), 5));
        Assert.False(bin.AddItem(Host.Item("Wood"), 1));
        Assert.Equal("Bulk bin: not accepted", host.Player.m_lastMessage);
        // More than a second has passed since the last refusal, so the next one is shown rather
        // than held back.
        Engine.Step(1.1f);
        // With stone inside, the refusal names the kind the bin holds instead of saying not
        // accepted.
        Assert.False(bin.AddItem(Host.Item("Coal"), 1));
        Assert.Equal("Bulk bin: only Stone", host.Player.m_lastMessage);
        // 10 + 5 = 15 stone in total, and neither refused item got in.
        Assert.Equal(15, bin.GetAllItems().Sum(i => i.m_stack));

        host.Set("Bulk bin", "Extra items", "wood; Bronze");
        // A second, empty bin is needed because the first already holds stone; it takes Wood
        // though the list spells it in lower case and separates names with ';'.
        Inventory empty = Host.Inventory(Host.Place(EP_BulkBin.PrefabName, new Vector3(5f, 0f, 0f)));
        Assert.True(empty.AddItem(Host.Item("Wood"), 1));
        // The player's own inventory is not a bin.
        Assert.True(host.Player.GetInventory().AddItem(Host.Item("Coal"), 1));
    }

    [Fact]
    public void RefusalsSpeakOncePerSecondAndQueriesStaySilent()
    {
        var host = new Host();
        Inventory bin = Host.Inventory(Host.Place(EP_BulkBin.PrefabName, Vector3.zero));
        Engine.Step(1.1f);
        ItemDrop.ItemData wood = Host.Item("Wood").GetComponent<ItemDrop>().m_itemData;
        Assert.False(bin.CanAddItem(wood));
        Assert.Null(host.Player.m_lastMessage);
        Assert.False(bin.AddItem(wood));
        Assert.Equal("Bulk bin: not accepted", host.Player.m_lastMessage);
        host.Player.m_lastMessage = null;
        // A second refusal within the same second is silent.
        Assert.False(bin.AddItem(Host.Item("Wood"), 1));
        Assert.Null(host.Player.m_lastMessage);
        Engine.Step(1f);
        // Exactly one second after the last shown refusal is enough for the next to speak, here
        // through the position overload.
        Assert.False(bin.AddItem(wood, new Vector2i(0, 0)));
        Assert.Equal("Bulk bin: not accepted", host.Player.m_lastMessage);
    }

    [Fact]
    public void BinRemembersItsLastMaterialOnItsSign()
    {
        new Host();
        GameObject bin = Host.Place(EP_BulkBin.PrefabName, Vector3.zero);
        Assert.Equal("Bulk Bin", Sign(bin));
        Inventory inv = Host.Inventory(bin);
        inv.AddItem(Host.Item("Stone"), 3);
        inv.RemoveItem(inv.GetAllItems()[0]);
        Assert.Equal("Stone", Sign(bin));
    }

    [Fact]
    public void AReloadedEmptyBinStillReadsItsMaterial()
    {
        new Host();
        GameObject bin = Host.Place(EP_BulkBin.PrefabName, Vector3.zero);
        Inventory inv = Host.Inventory(bin);
        inv.AddItem(Host.Item("Stone"), 3);
        inv.RemoveItem(inv.GetAllItems()[0]);

        // Unload hands back what CreateObject rebuilds the bin from; the rebuilt bin is empty yet
        // still reads Stone, so the material survives the round trip.
        GameObject again = ZNetScene.instance.CreateObject(ZNetScene.instance.Unload(bin));
        Assert.Empty(Host.Inventory(again).GetAllItems());
        Assert.Equal("Stone", Sign(again));
    }

    [Fact]
    public void BinPileGrowsWithTheCountAndFollowsThePlayer()
    {
        var host = new Host();
        GameObject bin = Host.Place(EP_BulkBin.PrefabName, Vector3.zero);
        Inventory inv = Host.Inventory(bin);
        inv.AddItem(Host.Item("Stone"), 1);
        // One stone gives one fill piece and no collision box yet, while the hover box is already
        // on.
        Assert.Equal((1, 0, true), (Shown(bin), Boxes(bin), Hover(bin)));
        inv.AddItem(Host.Item("Stone"), 249);
        int half = Shown(bin);
        inv.AddItem(Host.Item("Stone"), 250);
        int full = Shown(bin);
        Assert.True(half > 1 && full > half && Boxes(bin) > 0);

        host.Set("Bulk bin fill display", "Visible layers", 1);
        Assert.True(Shown(bin) < full);

        // Far away the pile hides on the tick, and what changed meanwhile is drawn on return.
        host.Player.transform.position = new Vector3(100f, 0f, 0f);
        Engine.Step(2.1f);
        Assert.False(bin.transform.Find("EP_Fill").gameObject.activeSelf);
        // ToArray copies the list, since RemoveItem changes the inventory while it is walked.
        foreach (ItemDrop.ItemData item in inv.GetAllItems().ToArray()) inv.RemoveItem(item);
        Assert.True(Shown(bin) > 0);
        host.Player.transform.position = Vector3.zero;
        Engine.Step(2.1f);
        Assert.True(bin.transform.Find("EP_Fill").gameObject.activeSelf);
        Assert.Equal((0, 0, false), (Shown(bin), Boxes(bin), Hover(bin)));
    }

    [Fact]
    public void RackTakesOneWoodAndStacksLogsInLayers()
    {
        var host = new Host();
        GameObject rack = Host.Place(Rack, Vector3.zero);
        Inventory inv = Host.Inventory(rack);
        Container container = rack.GetComponent<Container>();
        Assert.True(inv.AddItem(Host.Item("Wood"), 1600));
        Assert.False(inv.AddItem(Host.Item("FineWood"), 1));
        Assert.StartsWith("Woodpile Rack (Wood)\n", container.GetHoverText());
        // Five layers of 8, 8, 9, 10 and 11 logs and one mound row of 10, each full layer with its box.
        Assert.Equal((56, 6), (Shown(rack), Boxes(rack)));
        host.Set("Woodpile rack fill display", "Rows above the top", 0);
        // Dropping the mound row takes 56 − 10 = 46 logs and 6 − 1 = 5 boxes.
        Assert.Equal((46, 5), (Shown(rack), Boxes(rack)));

        foreach (ItemDrop.ItemData item in inv.GetAllItems().ToArray()) inv.RemoveItem(item);
        Assert.Equal(0, Shown(rack));
        Assert.StartsWith("Woodpile Rack (Wood)\n", container.GetHoverText());

        // A wood with no model to copy draws nothing, however its count changes.
        var bark = new GameObject("ElderBark");
        ItemDrop.ItemData data = bark.AddComponent<ItemDrop>().m_itemData;
        (data.m_dropPrefab, data.m_shared.m_maxStackSize) = (bark, 50);
        // ElderBark is built here as its own drop prefab with stacks of 50, so the rack takes 1 +
        // 100 = 101 logs across three stacks.
        Assert.True(inv.AddItem(bark, 1));
        Assert.True(inv.AddItem(bark, 100));
        Assert.Equal((0, 0), (Shown(rack), Boxes(rack)));
    }

    [Fact]
    public void RackIgnoresExtraItems()
    {
        var host = new Host();
        host.Set("Bulk bin", "Extra items", "Stone");
        Inventory rack = Host.Inventory(Host.Place(Rack, Vector3.zero));
        // Bulk bin extra items do not reach the rack, and the refusal carries the rack's own
        // prefix.
        Assert.False(rack.AddItem(Host.Item("Stone"), 1));
        Assert.Equal("Woodpile rack: not accepted", host.Player.m_lastMessage);
    }
}
