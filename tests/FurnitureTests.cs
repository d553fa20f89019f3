/*
 * Exercises cabinets, the armor display with its item stands, armor stand and nameplate, cabinet
 * doors and an inventory grid, each test on a fresh Host. The helpers find what the game reaches
 * from a hit part by walking up the parents, and read a stand by group name, each door's Animator
 * "state" and the mesh a stand shows. Items come from Host.Item prefabs through the player's
 * inventory. Engine.Step lets deferred destruction and redraws land before a check.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BelsaNix.Tests;

/// <summary>Jobs 10 to 15: cabinets, item stands, doors, nameplates, the armor stand and the first grid.</summary>
public class FurnitureTests
{
    // What the game reaches when the player looks at a part of a piece.
    private static Hoverable Hover(Component part) => part.GetComponentInParent<Hoverable>();
    private static Interactable Use(Component part) => part.GetComponentInParent<Interactable>();

    /// <summary>
    /// Find with a single name searches direct children only.
    /// </summary>
    private static EPItemStand Stand(GameObject piece, string group) => piece.transform.Find(group).GetComponent<EPItemStand>();

    /// <summary>
    /// Order follows the depth-first child order; a state of 0 reads as closed and any other value
    /// as open.
    /// </summary>
    private static int[] DoorStates(GameObject piece) =>
        piece.GetComponentsInChildren<EPDoor>().Select(d => d.GetComponent<Animator>().GetInteger("state")).ToArray();

    // The name of the mesh shown on a stand's attach point, or null when it shows nothing.
    private static string Shown(EPItemStand stand) => stand.Attach.GetComponentInChildren<MeshFilter>()?.sharedMesh.name;

    /// <summary>
    /// Drops are matched by the "(Clone)" suffix on their names, and only those on active objects
    /// count.
    /// </summary>
    private static int Dropped(string item) => Object.FindObjectsOfType<ItemDrop>().Count(d => d.name == item + "(Clone)");

    private static ItemDrop.ItemData Give(Player player, string item, int amount = 1)
    {
        player.GetInventory().AddItem(Host.Item(item), amount);
        // Looks the stack up by the prefab's shared name, so the caller gets the inventory's own
        // item data and can change it, as the quality test does.
        return player.GetInventory().GetItem(Host.Item(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    }

    [Fact]
    public void CabinetShowsEachSlotOnItsMirroredCellAndKeepsOutWhatNoStandCanShow()
    {
        var host = new Host();
        GameObject cabinet = Host.Place(EP_Cabinet.LargeName, Vector3.zero);
        var box = cabinet.GetComponent<Container>();
        Inventory inv = Host.Inventory(cabinet);

        Assert.True(inv.AddItem(Host.Item("SwordIron"), 1));
        Engine.Step(0.3f);
        // Slot 0-0 of the 3 x 2 grid shows on cell "3-2", the mirrored one; the others stay empty.
        Assert.Equal("swordiron_attach", Shown(Stand(cabinet, "EP_Cell_3_2")));
        Assert.Null(Shown(Stand(cabinet, "EP_Cell_1_1")));
        // The stand speaks and acts for the cabinet.
        EPItemStand cell = Stand(cabinet, "EP_Cell_3_2");
        Assert.Equal(box.GetHoverText(), Hover(cell).GetHoverText());
        // A plain use on the cell opens the container and swings both doors to 1.
        Use(cell).Interact(host.Player, false, false);
        Assert.True(box.IsInUse());
        Assert.Equal(new[] { 1, 1 }, DoorStates(cabinet));

        // Closing the container closes its doors.
        box.SetInUse(false);
        Assert.Equal(new[] { 0, 0 }, DoorStates(cabinet));

        // No stand can show a stone.
        Engine.Step(1.1f);
        Assert.False(inv.AddItem(Host.Item("Stone"), 1));
        Assert.Equal("Cabinet: not accepted", host.Player.m_lastMessage);
        // A comma list in lower case also works; Stone now gets in though no stand can show it.
        host.Set("Cabinets", "Extra items", "stone, SwordIron");
        Assert.True(inv.AddItem(Host.Item("Stone"), 1));

        // Blocked beats extra, even for an item a stand can show.
        host.Set("Cabinets", "Blocked items", "SwordIron");
        Assert.False(inv.AddItem(Host.Item("SwordIron"), 1));
        // The sword added before the block stays, so blocking refuses new items only.
        Assert.Equal(new[] { "SwordIron", "Stone" }, inv.GetAllItems().Select(i => i.m_dropPrefab.name));
    }

    [Fact]
    public void ItemStandAttachesOneUnitTurnsItGivesItBackAndDropsItWithThePiece()
    {
        var host = new Host();
        GameObject display = Host.Place("EP_Armor_Display", Vector3.zero);
        EPItemStand wall = Stand(display, "EP_Stand_Wall");
        Assert.Contains("Attach", Hover(wall).GetHoverText());

        ItemDrop.ItemData sword = Give(host.Player, "SwordIron", 2);
        sword.m_quality = 3;
        // Attaching takes one of the two swords, leaving 1 in the inventory.
        Assert.True(Use(wall).UseItem(host.Player, sword));
        Assert.Equal(1, host.Player.GetInventory().GetAllItems().Sum(i => i.m_stack));
        Assert.Equal("swordiron_attach", Shown(wall));
        Assert.Contains("Take", Hover(wall).GetHoverText());

        // The sword has two orientations; alt-use turns it to the second.
        Quaternion before = wall.Attach.GetChild(0).localRotation;
        Assert.True(Use(wall).Interact(host.Player, false, true));
        // After the step exactly one model sits under the attach point, now turned.
        Engine.Step(0.1f);
        Assert.Equal(1, wall.Attach.childCount);
        Assert.NotEqual(before, wall.Attach.GetChild(0).localRotation);

        // A held use takes it back as a dropped item with its quality.
        Assert.True(Use(wall).Interact(host.Player, true, false));
        Engine.Step(0.1f);
        Assert.Null(Shown(wall));
        // Single also fails if more than one sword was dropped.
        ItemDrop drop = Object.FindObjectsOfType<ItemDrop>().Single(d => d.name == "SwordIron(Clone)");
        Assert.Equal(3, drop.m_itemData.m_quality);

        // What the stand holds is dropped once when the piece is removed.
        Object.DestroyImmediate(drop.gameObject);
        // Puts the last sword back on the stand.
        Use(wall).UseItem(host.Player, host.Player.GetInventory().GetAllItems()[0]);
        display.GetComponent<WearNTear>().Remove();
        Engine.Step(0.1f);
        Assert.Equal(1, Dropped("SwordIron"));
    }

    [Fact]
    public void ItemStandRefusesWhatItCannotShowAndTheStandingOneRefusesLongItems()
    {
        var host = new Host();
        GameObject display = Host.Place("EP_Armor_Display", Vector3.zero);
        EPItemStand standing = Stand(display, "EP_Stand_Standing");

        ItemDrop.ItemData stone = Give(host.Player, "Stone", 5);
        // UseItem reports the item handled even when refused, and the refusal goes to the message
        // instead.
        Assert.True(Use(standing).UseItem(host.Player, stone));
        Assert.Equal("Can't attach that", host.Player.m_lastMessage);
        host.Player.m_lastMessage = null;

        // A bow is long, so the standing stand refuses it.
        ItemDrop.ItemData bow = Give(host.Player, "Bow");
        Assert.True(Use(standing).UseItem(host.Player, bow));
        Assert.Equal("Can't attach that", host.Player.m_lastMessage);
        host.Player.m_lastMessage = null;

        // The stand's empty supported-item list still leaves the type to decide.
        ItemDrop.ItemData material = Give(host.Player, "SwordIron");
        material.m_shared.m_itemType = ItemDrop.ItemType.Material;
        Assert.True(Use(standing).UseItem(host.Player, material));
        Assert.Equal("Can't attach that", host.Player.m_lastMessage);
        Assert.Null(Shown(standing));
        // Nothing was taken: 5 stones, 1 bow and 1 sword make 7.
        Assert.Equal(7, host.Player.GetInventory().GetAllItems().Sum(i => i.m_stack));
    }

    [Fact]
    public void CabinetDoorsTurnTogetherAfterTheContainerAndCloseOnASecondUse()
    {
        var host = new Host();
        // Turned round, with the player behind it: the doors still swing to the model's front.
        GameObject cabinet = Host.Place(EP_Cabinet.LargeName, Vector3.zero, 180f);
        host.Player.transform.position = new Vector3(0f, 0f, 3f);
        var box = cabinet.GetComponent<Container>();
        Collider body = cabinet.GetComponentInChildren<Collider>();

        // The collider's nearest Interactable is the doors component, which shows the container's
        // hover text.
        Assert.IsType<EPModelDoors>(Use(body));
        Assert.Equal(box.GetHoverText(), Hover(body).GetHoverText());

        // A held use passes through and turns nothing.
        Assert.False(Use(body).Interact(host.Player, true, false));
        Assert.Equal(new[] { 0, 0 }, DoorStates(cabinet));

        Assert.True(Use(body).Interact(host.Player, false, false));
        Assert.True(box.IsInUse());
        Assert.Equal(new[] { 1, 1 }, DoorStates(cabinet));
        Assert.True(Use(body).Interact(host.Player, false, false));
        Assert.Equal(new[] { 0, 0 }, DoorStates(cabinet));
    }

    [Fact]
    public void InsideAWardTheCabinetNeitherOpensNorTurnsItsDoors()
    {
        var host = new Host();
        GameObject cabinet = Host.Place(EP_Cabinet.SmallName, Vector3.zero);
        // A ward of radius 10 at the origin covers the cabinet placed there.
        new GameObject("ward").AddComponent<PrivateArea>().m_radius = 10f;

        // The use still counts as handled, yet the container stays shut and the small cabinet's
        // single door stays at 0.
        Assert.True(Use(cabinet.GetComponentInChildren<Collider>()).Interact(host.Player, false, false));
        Assert.False(cabinet.GetComponent<Container>().IsInUse());
        Assert.Equal(new[] { 0 }, DoorStates(cabinet));
    }

    [Fact]
    public void NameplateRenamesThroughTheTextInputAndFallsBackToThePieceName()
    {
        var host = new Host();
        GameObject display = Host.Place("EP_Armor_Display", Vector3.zero);
        var plate = display.transform.Find("EP_Nameplate").GetComponent<EPNameplate>();
        Assert.Equal("Armor Display", plate.Widget.text);

        // A plain use opens the text input, and Enter then applies the text to the widget.
        Assert.True(Use(plate).Interact(host.Player, false, false));
        TextInput.instance.Enter("Iron kit");
        Assert.Equal("Iron kit", plate.Widget.text);
        // The hover shows the name in quotes, followed by the rename prompt.
        Assert.StartsWith("\"Iron kit\"", Hover(plate).GetHoverText());
        Assert.Contains("Rename", Hover(plate).GetHoverText());

        // A blank name falls back to the piece's own.
        Use(plate).Interact(host.Player, false, false);
        TextInput.instance.Enter("");
        Assert.Equal("Armor Display", plate.Widget.text);
    }

    [Fact]
    public void BinNameplateKeepsItsOwnTextAndPassesHoverAndUseToTheBin()
    {
        var host = new Host();
        GameObject bin = Host.Place(EP_BulkBin.PrefabName, Vector3.zero);
        var plate = bin.GetComponentInChildren<EPNameplate>();
        var box = bin.GetComponent<Container>();
        Assert.Equal(EP_BulkBin.DefaultSign, plate.Widget.text);

        // Hover and use go to the bin's container rather than to a rename.
        Assert.Equal(box.GetHoverText(), Hover(plate).GetHoverText());
        Assert.True(Use(plate).Interact(host.Player, false, false));
        Assert.True(box.IsInUse());
        // Text entered after the use does not reach the sign, which still shows the default after
        // the 1.1 s step.
        TextInput.instance.Enter("Mine");
        Engine.Step(1.1f);
        Assert.Equal(EP_BulkBin.DefaultSign, plate.Widget.text);
    }

    [Fact]
    public void RemovingTheDisplayDropsTheArmorStandsGearOnce()
    {
        var host = new Host();
        GameObject display = Host.Place("EP_Armor_Display", Vector3.zero);
        var stand = display.GetComponentInChildren<ArmorStand>();
        Assert.True(stand.UseItem(host.Player, Give(host.Player, "SwordIron")));
        // The stand took the only sword, so the inventory is empty.
        Assert.Empty(host.Player.GetInventory().GetAllItems());

        display.GetComponent<WearNTear>().Remove();
        // The step lets any Destroy issued by the removal take effect.
        Engine.Step(0.1f);
        Assert.Equal(1, Dropped("SwordIron"));
        // The test compares with ==, which treats a destroyed object as null; Assert.Null would
        // see the live reference and fail.
        Assert.True(display == null);
    }

    [Fact]
    public void AGridWithoutSlotElementsBuildsThemForAnInventoryWithSlots()
    {
        var host = new Host();
        Inventory inv = host.Player.GetInventory();
        var grid = new GameObject("grid").AddComponent<InventoryGrid>();
        // Traverse reaches the private width and height so the grid matches the player's inventory
        // before it is filled.
        var fields = Traverse.Create(grid);
        fields.Field("m_width").SetValue(inv.GetWidth());
        fields.Field("m_height").SetValue(inv.GetHeight());

        // With no slot elements to start from, UpdateInventory must build one per cell, width ×
        // height in all.
        grid.UpdateInventory(inv, host.Player, null);
        Assert.Equal(inv.GetWidth() * inv.GetHeight(), fields.Field<List<InventoryElement>>("m_elements").Value.Count);
    }
}
