using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Status = Player.PlacementStatus;

namespace BelsaNix.Tests;

// The ghost is the small cabinet (body x [-0.5,0.5], y [0,1], z [-0.3,0.3] about its pivot); each
// case keeps every overlap at least 3 cm away from the limit it is checked against.
public class PlacementTests
{
    private const string Cabinet = EP_Cabinet.SmallName;

    [Fact]
    public void AGhostReachingIntoTheSpaceAboveABinOrRackTurnsInvalidUnlessSwitchedOffOrOnTheBorder()
    {
        var host = new Host();
        // Bin space: x, z in [-0.7,0.7], y in [1,2]. The ghost floats 0.2 over the rim, clear of the bin.
        Host.Place(EP_BulkBin.PrefabName, Vector3.zero);
        Assert.Equal(Status.Invalid, host.Ghost(Cabinet, new Vector3(1.1f, 1.2f, 0f)));  // 0.1 in
        Assert.True(host.GhostObject.GetComponent<Piece>().m_invalidPlacementHighlight);
        Assert.Equal(Status.Valid, host.Ghost(Cabinet, new Vector3(1.18f, 1.2f, 0f))); // 0.02 in, on the border
        Assert.Equal(Status.Valid, host.Ghost(Cabinet, new Vector3(0f, 2.2f, 0f)));    // above the space
        host.Set("No-build space", "Height", 2f);
        Assert.Equal(Status.Invalid, host.Ghost(Cabinet, new Vector3(0f, 2.2f, 0f)));
        host.Set("No-build space", "Keep space above free", false);
        Assert.Equal(Status.Valid, host.Ghost(Cabinet, new Vector3(1.1f, 1.2f, 0f)));
        host.Set("No-build space", "Keep space above free", true);

        // Rack at x = 30: space x in [28.5,31.5], z in [-0.95,0.95], y in [2,4] with the height of 2.
        Host.Place(EP_WoodRackFill.PrefabName, new Vector3(30f, 0f, 0f));
        Assert.Equal(Status.Invalid, host.Ghost(Cabinet, new Vector3(30f, 2.2f, 1.15f))); // 0.1 in
        Assert.Equal(Status.Valid, host.Ghost(Cabinet, new Vector3(30f, 2.2f, 1.23f)));   // 0.02 in
        Assert.Equal(Status.Invalid, host.Ghost(Cabinet, new Vector3(31.9f, 2.2f, 0f)));  // 0.1 in
    }

    [Fact]
    public void AMarkedGhostInFurnitureTurnsInvalidButBinsPassBinsAndCabinetsSitCloserSideBySide()
    {
        var host = new Host();
        // Chest collider: x [-0.8,0.8], y [0,0.9], z [-0.45,0.45].
        Object.Instantiate(Host.Prefab("piece_chest_wood"), Vector3.zero, Quaternion.identity);
        Engine.Step(0.5f);
        Assert.Equal(Status.Valid, host.Ghost(Cabinet, new Vector3(0f, 0f, 1f)));
        Assert.Equal(Status.Invalid, host.Ghost(Cabinet, new Vector3(0f, 0f, 0.6f))); // 0.15 deep
        Assert.True(host.GhostObject.GetComponent<Piece>().m_invalidPlacementHighlight);

        // Bin walls are 0.1 thick: a bin ghost 1 m over and kept under the rim sinks 0.1 into the placed bin.
        Host.Place(EP_BulkBin.PrefabName, new Vector3(20f, 0f, 0f));
        Assert.Equal(Status.Valid, host.Ghost(EP_BulkBin.PrefabName, new Vector3(21f, -0.2f, 0f)));

        Host.Place(Cabinet, new Vector3(40f, 0f, 0f));
        // Beside it: 0.2 deep in x, the placed cabinet at local z 0, so 0.25 is allowed.
        Assert.Equal(Status.Valid, host.Ghost(Cabinet, new Vector3(40.8f, 0f, 0f)));
        // Behind it: 0.2 deep in z, the placed cabinet at local z 0.4 in front of the ghost, so 0.05.
        Assert.Equal(Status.Invalid, host.Ghost(Cabinet, new Vector3(40f, 0f, -0.4f)));
    }

    [Fact]
    public void TheGhostDrawsItsOwnFrontArrowAndHidesTheStockMarkerButAPlacedPieceDrawsNone()
    {
        var host = new Host();
        host.Ghost(EP_BulkBin.PrefabName, new Vector3(5f, 0f, 0f), 4);
        Engine.Step(0.1f); // EPFrontMarker.Start
        host.Ghost(EP_BulkBin.PrefabName, new Vector3(5f, 0f, 0f), 4);
        GameObject ghost = host.GhostObject;
        MeshFilter arrow = Arrows(ghost).Single();
        Assert.True(arrow.gameObject.activeInHierarchy);
        // The bin's offset (0, 0.05, 1.6), turned 90 degrees with the ghost.
        Vector3 at = arrow.transform.position;
        Assert.True((at - new Vector3(6.6f, 0.05f, 0f)).magnitude < 1e-4f, at.ToString());
        GameObject stock = Traverse.Create(host.Player).Field<GameObject>("m_placementMarkerInstance").Value;
        Assert.False(stock.activeSelf);

        GameObject placed = Host.Place(EP_BulkBin.PrefabName, new Vector3(-5f, 0f, 0f));
        Assert.Empty(Arrows(placed));
    }

    private static MeshFilter[] Arrows(GameObject go) =>
        go.GetComponentsInChildren<MeshFilter>(true).Where(m => m.sharedMesh.name == "placemarker").ToArray();
}
