using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BelsaNix;

// Cabinets with item stands. The container drives the stands (see
// EPItemStand.ShowDriven) and the cabinet refuses what its stands cannot show.
public class EP_Cabinet : MonoBehaviour
{
    public const string SmallName = "EP_Small_Cabinet";
    public const string LargeName = "EP_Large_Cabinet";

    Inventory _inv;
    List<Cell> _cells;
    List<EPItemStand> _stands;
    bool _pending;
    /// <summary>
    /// The largest column and row among the stands. Both start at 0.
    /// </summary>
    int _maxCol, _maxRow;

    List<EPItemStand> Stands()
    {
        // Cached on first use, including inactive stands. Stands added later are not seen.
        if (_stands == null)
            _stands = new List<EPItemStand>(GetComponentsInChildren<EPItemStand>(true));
        return _stands;
    }

    void Start()
    {
        Container c = GetComponentInParent<Container>();
        _inv = c != null ? c.GetInventory() : null;
        if (_inv == null) { enabled = false; return; }

        _cells = new List<Cell>();
        foreach (EPItemStand stand in Stands())
        {
            // Stands without a cell are neither driven nor refreshed.
            if (!stand.TryGetCell(out int col, out int row)) continue;
            stand.Driven = true;
            _cells.Add(new Cell { Col = col, Row = row, Stand = stand });
            if (col > _maxCol) _maxCol = col;
            if (row > _maxRow) _maxRow = row;
        }

        _inv.m_onChanged += OnChanged;
        // Marked pending so inventory changes before the first tick do not schedule a second one.
        _pending = true;
        Invoke(nameof(Tick), 0.2f);
    }

    void OnDestroy()
    {
        if (_inv != null) _inv.m_onChanged -= OnChanged;
    }

    // Changes are gathered into one refresh 0.2 s later.
    void OnChanged()
    {
        if (_pending) return;
        _pending = true;
        Invoke(nameof(Tick), 0.2f);
    }

    // Stand cells are mirrored against the inventory grid.
    void Tick()
    {
        // Cleared first, so changes raised while the stands update schedule a fresh tick.
        _pending = false;
        if (_inv == null) return;
        foreach (Cell c in _cells)
            c.Stand.ShowDriven(_inv.GetItemAt(_maxCol - c.Col, _maxRow - c.Row));
    }

    internal void CloseDoors()
    {
        var doors = GetComponent<EPModelDoors>();
        if (doors != null) doors.CloseAll();
    }

    // True if any stand can show the item, or if the cabinet has no stands.
    internal bool CanHold(ItemDrop.ItemData item)
    {
        var stands = Stands();
        // A cabinet without stands accepts anything.
        if (stands.Count == 0) return true;
        foreach (var s in stands) if (s.CanShow(item)) return true;
        return false;
    }

    struct Cell { public int Col, Row; public EPItemStand Stand; }
}
