using System.Collections.Generic;
using HarmonyLib;

namespace BelsaNix;

// Forces the grid to build its slots when it has no elements yet but the
// inventory has slots.
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
internal static class EP_FirstGridPatch
{
    /// <summary>
    /// By-ref accessors to private fields, so assigning through Width writes the grid's own field.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGrid, int> Width =
        AccessTools.FieldRefAccess<InventoryGrid, int>("m_width");
    private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
        AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

    // Resetting the cached width makes the grid rebuild its elements.
    private static void Prefix(InventoryGrid __instance, Inventory inventory)
    {
        if (inventory == null) return;
        var elements = Elements(__instance);
        // Only when the grid has no elements but the inventory has at least one slot. A zero-slot
        // inventory leaves the cached width alone.
        if (elements != null && elements.Count == 0 && inventory.GetWidth() * inventory.GetHeight() > 0)
            Width(__instance) = 0;
    }
}
