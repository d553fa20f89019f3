/*
 * Draws the rack's contents as pooled copies of one log model and keeps box colliders in step with
 * them. Inventory changes call Redraw, which turns the summed stack count into a number of slots.
 * The slots come from a plan that BuildPlan makes once per item type and config version. Layout
 * then places that many copies, and UpdateCollision sizes the boxes. The static Live list lets
 * TickAll switch racks by distance from the local player, and lets a config change force every
 * rack to redraw.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BelsaNix;

// Logs loaded on a woodpile rack, laid in layered rows across the rack, each
// row centred on the rack.
public class EP_WoodRackFill : MonoBehaviour
{
    public const string PrefabName = "EP_Woodpile_Rack";

    // Instances of one template, reused between redraws.
    readonly List<GameObject> _pool = new();
    /// <summary>
    /// Starting at -1 means the first unforced redraw never matches a real count and always draws.
    /// </summary>
    int _lastCount = -1;
    int _lastFilled = -1;
    /// <summary>
    /// -1 marks that no usable plan exists. Any value other than WoodFillConfig.Version makes
    /// Redraw rebuild the plan.
    /// </summary>
    int _planVersion = -1;
    string _lastPrefab = "";

    // For the collision. Built once with the plan.
    readonly List<LayerInfo> _layers = new();

    readonly List<Slot> _plan = new();
    Inventory _inv;
    GameObject _template;
    Transform _root;
    bool _far;
    bool _dirty;
    bool _alongX;
    PileColliders _pile;
    Vector3 _scale;

    static readonly List<EP_WoodRackFill> Live = new();

    const float NearRange = 70f;

    // Inner sides of the rack: half-width at InnerY0, widening by InnerSlope
    // per metre of height.
    const float InnerX0 = 1.436f;
    const float InnerY0 = 1.156f;
    const float InnerSlope = 0.413f;
    const float RackTop = 2f;

    static EP_WoodRackFill()
    {
        // A static constructor subscribes once for the type, so one handler walks Live and forces
        // every current rack to redraw.
        WoodFillConfig.Changed += () =>
        {
            foreach (EP_WoodRackFill r in Live) r.Redraw(force: true);
        };
    }

    // Past NearRange the root is deactivated and redraws wait until the
    // player comes back in range.
    void Start()
    {
        Container container = GetComponentInParent<Container>();
        _inv = container != null ? container.GetInventory() : null;
        if (_inv == null)
        {
            enabled = false;
            return;
        }

        _root = new GameObject("EP_Fill").transform;
        _root.SetParent(transform, false);
        _pile = new PileColliders(transform);

        _inv.m_onChanged += OnChanged;
        Live.Add(this);

        Player player = Player.m_localPlayer;
        _far = player != null && (transform.position - player.transform.position).sqrMagnitude > NearRange * NearRange;
        if (_far)
        {
            _root.gameObject.SetActive(false);
            _dirty = true;
        }
        else
        {
            Redraw(force: true);
        }
    }

    /// <summary>
    /// Acts only when a rack crosses NearRange. A rack that became dirty while far gets one forced
    /// redraw when it comes back.
    /// </summary>
    internal static void TickAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || Live.Count == 0) return;
        Vector3 p = player.transform.position;
        foreach (EP_WoodRackFill r in Live)
        {
            bool far = (r.transform.position - p).sqrMagnitude > NearRange * NearRange;
            if (far == r._far) continue;
            r._far = far;
            if (r._root != null) r._root.gameObject.SetActive(!far);
            if (!far && r._dirty) r.Redraw(force: true);
        }
    }

    void OnDestroy()
    {
        if (_inv != null) _inv.m_onChanged -= OnChanged;
        Live.Remove(this);
    }

    void OnChanged()
    {
        Redraw(force: false);
    }

    void Redraw(bool force)
    {
        if (_inv == null) return;

        if (_far)
        {
            _dirty = true;
            return;
        }

        List<ItemDrop.ItemData> all = _inv.GetAllItems();
        // An empty rack hides everything and resets the caches. With force set it hides again even
        // if the last count was already zero.
        if (all.Count == 0)
        {
            if (_lastCount != 0 || force)
            {
                Hide();
                _lastCount = 0;
                _lastFilled = 0;
                _lastPrefab = "";
            }
            return;
        }

        ItemDrop.ItemData item = all[0];
        int total = 0;
        // Stacks of every item count toward the total, but only the first item's drop prefab
        // chooses the model.
        foreach (ItemDrop.ItemData it in all) total += it.m_stack;
        string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

        if (!force && total == _lastCount && prefabName == _lastPrefab) return;
        _lastCount = total;
        _dirty = false;

        bool changed = prefabName != _lastPrefab;
        if (changed || force || _planVersion != WoodFillConfig.Version)
        {
            _lastPrefab = prefabName;
            _template = EP_BulkBinFill.TemplateFor(item.m_dropPrefab);
            foreach (GameObject g in _pool) Destroy(g);
            _pool.Clear();
            if (_template == null || !BuildPlan(prefabName))
            {
                // No plan stands, so the next redraw tries again instead of drawing a stale one.
                _planVersion = -1;
                Hide();
                return;
            }

            // Marking changed makes the layout run even if the filled count equals the last one,
            // because the pool was just emptied.
            changed = true;
        }

        // Filled is the plan's share of slots times max stack, rounded up. With 2x2 slots, max
        // stack 50 and a 60-slot plan, 35 logs give ceil(35*60/200) = 11 copies. The product is
        // taken as long, and the result is held between 1 and the plan size.
        int capacity = Mathf.Max(1, _inv.GetWidth() * _inv.GetHeight() * item.m_shared.m_maxStackSize);
        long needed = ((long)total * _plan.Count + capacity - 1) / capacity;
        int filled = (int)System.Math.Min(_plan.Count, System.Math.Max(1L, needed));
        if (!force && !changed && filled == _lastFilled) return;
        _lastFilled = filled;
        Layout(filled);
    }

    struct LayerInfo
    {
        public int Count;
        public float Half;
        public float YMin, YMax;
    }

    struct Slot
    {
        public float X;
        public float Y;
        public int Layer;
        public int Index;
    }

    // Layers from FloorY up to RimY, each as wide as the rack's sloped inner
    // sides allow at that height plus EdgeAllowance, then a mound of shorter
    // rows on top. Returns false when the item has no known size or nothing
    // fits.
    bool BuildPlan(string prefabName)
    {
        Vector3 d;
        if (!EP_BulkBinFill.Dims.TryGetValue(prefabName, out d)) return false;
        _planVersion = WoodFillConfig.Version;

        // Logs lie along whichever flat axis of the model is longer.
        _alongX = d.x > d.z;
        float diameter = Mathf.Max(d.x, d.y, d.z);
        float length = WoodFillConfig.LogLength.Value;
        _scale = _alongX
            ? new Vector3(length, diameter, diameter)
            : new Vector3(diameter, diameter, length);
        float across = _alongX ? d.z : d.x;
        float height = d.y;
        // Packing scales the log's cross width into the distance between log centres. The 0.05
        // floor keeps the division below away from zero.
        float packing = Mathf.Max(0.05f, across * WoodFillConfig.Packing.Value);
        float rowAdvance = Mathf.Max(0.05f, height * 0.9f);
        float floorY = WoodFillConfig.FloorY.Value;
        float rimY = WoodFillConfig.RimY.Value;

        _plan.Clear();
        _layers.Clear();
        int topCount = 0, groundLayers = 0;
        float topSpacing = 0f, topY = 0f;
        var keyed = new List<KeyValuePair<float, Slot>>();
        // A layer is added only while its top stays at or under RimY. If even the first layer
        // pokes out, topCount stays 0, the mound is skipped and the plan comes out empty.
        for (int l = 0; floorY + l * rowAdvance + height <= rimY + 0.001f; l++)
        {
            float y = floorY + l * rowAdvance;
            // Half-width of this layer follows the rack's sloped inner sides,
            // plus EdgeAllowance.
            float half = InnerX0 + InnerSlope * (y + height * 0.5f - InnerY0) + WoodFillConfig.EdgeAllowance.Value;
            // Counts the whole logs that fit across 2*half, then spreads them evenly. Half 1.5
            // with packing 0.3 gives floor(10.001) = 10 logs, 0.3 apart. The 0.001 keeps an exact
            // fit from losing a log to rounding.
            int number = Mathf.Max(1, Mathf.FloorToInt(2f * half / packing + 0.001f));
            float spacing = 2f * half / number;
            AddRow(keyed, l, number, spacing, y + height * 0.5f);
            _layers.Add(new LayerInfo { Count = number, Half = number * spacing * 0.5f, YMin = y, YMax = y + height });
            topCount = number;
            topSpacing = spacing;
            topY = y + height * 0.5f;
            groundLayers = l + 1;
        }

        // Up to MoundRows more rows, each one log shorter, kept under the
        // no-build ceiling.
        float ceiling = RackTop + NoBuildConfig.Height.Value;
        // Mound rows keep the top spacing and lose one log each. A top layer of 10 with MoundRows
        // 3 adds rows of 9, 8 and 7, unless a row's centre would pass the ceiling.
        for (int m = 0; m < WoodFillConfig.MoundRows.Value && topCount > 1; m++)
        {
            float y = topY + rowAdvance;
            if (y + height * 0.5f > ceiling + 0.001f) break;
            topCount--;
            AddRow(keyed, groundLayers + m, topCount, topSpacing, y);
            _layers.Add(new LayerInfo { Count = topCount, Half = topCount * topSpacing * 0.5f, YMin = y - height * 0.5f, YMax = y + height * 0.5f });
            topY = y;
        }

        // Fill order: layer by layer, in a random order inside each layer.
        keyed.Sort((a, b) => a.Key.CompareTo(b.Key));
        foreach (KeyValuePair<float, Slot> k in keyed) _plan.Add(k.Value);
        Plugin.Log.LogInfo($"Woodpile rack plan for {prefabName}: {_plan.Count} logs");
        return _plan.Count > 0;
    }

    static void AddRow(List<KeyValuePair<float, Slot>> keyed, int layer, int n, float spacing, float y)
    {
        for (int i = 0; i < n; i++)
        {
            var slot = new Slot
            {
                X = (i - (n - 1) * 0.5f) * spacing,
                Y = y,
                Layer = layer,
                Index = layer * 131 + i,
            };
            // The key is the layer number plus a fraction scaled by 0.98. For a fraction in 0..1
            // it stays under the next layer's key, so sorting keeps layers in order and shuffles
            // only inside a layer.
            keyed.Add(new KeyValuePair<float, Slot>(layer + EP_BulkBinFill.Rnd(slot.Index, 30) * 0.98f, slot));
        }
    }

    void Layout(int filled)
    {
        Vector3 c = new(WoodFillConfig.CenterX.Value, 0f, WoodFillConfig.CenterZ.Value);
        float scatter = WoodFillConfig.Scatter.Value;
        while (_pool.Count < filled) _pool.Add(Instantiate(_template, _root, false));

        // Copies past filled, left over from a larger count, are deactivated rather than
        // destroyed, so a later rise reuses them.
        for (int i = 0; i < _pool.Count; i++)
        {
            GameObject g = _pool[i];
            if (i >= filled)
            {
                if (g.activeSelf) g.SetActive(false);
                continue;
            }
            Slot s = _plan[i];
            float rx = (EP_BulkBinFill.Rnd(s.Index, 31) * 2f - 1f) * 0.02f * scatter;
            float rz = (EP_BulkBinFill.Rnd(s.Index, 32) * 2f - 1f) * 0.05f * scatter;
            // A model that is long on X is turned 90 degrees. Either way the LogLength-scaled axis
            // ends up along the rack's Z, the depth the colliders use. Jitter is at most 0.02 m,
            // 0.05 m and 2 degrees, each times Scatter.
            float yaw = (_alongX ? 90f : 0f) + (EP_BulkBinFill.Rnd(s.Index, 33) * 2f - 1f) * 2f * scatter;
            g.transform.localPosition = new Vector3(s.X + rx, s.Y, rz) + c;
            float roll = (EP_BulkBinFill.Rnd(s.Index, 34) * 2f - 1f) * WoodFillConfig.Roll.Value;
            Vector3 rollAxis = _alongX ? Vector3.right : Vector3.forward;
            g.transform.localRotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.AngleAxis(roll, rollAxis);
            g.transform.localScale = _scale;
            if (!g.activeSelf) g.SetActive(true);
        }

        UpdateCollision(filled);
    }

    // One box per completely filled layer, matching the rendered ends, plus a
    // non-solid hover box over every layer that has logs in it.
    void UpdateCollision(int filled)
    {
        if (_pile == null) return;
        _pile.Begin();
        Vector3 c = new(WoodFillConfig.CenterX.Value, 0f, WoodFillConfig.CenterZ.Value);
        float length = WoodFillConfig.LogLength.Value;
        int shown = 0;
        foreach (LayerInfo l in _layers)
        {
            shown += l.Count;
            if (shown > filled) break;
            _pile.Add(c + new Vector3(0f, (l.YMin + l.YMax) * 0.5f, 0f), new Vector3(2f * l.Half, l.YMax - l.YMin, length));
        }
        _pile.End();

        float yMin = float.MaxValue, yMax = float.MinValue, half = 0f;
        int counted = 0;
        foreach (LayerInfo l in _layers)
        {
            // The check comes before adding, so every layer with at least one log is spanned. With
            // filled 15 the hover covers the first two layers.
            if (counted >= filled) break;
            counted += l.Count;
            if (l.YMin < yMin) yMin = l.YMin;
            if (l.YMax > yMax) yMax = l.YMax;
            if (l.Half > half) half = l.Half;
        }

        if (yMax > yMin)
        {
            _pile.SetHover(c + new Vector3(0f, (yMin + yMax) * 0.5f, 0f), new Vector3(2f * half, yMax - yMin, length));
            return;
        }
        _pile.ClearHover();
    }

    /// <summary>
    /// Copies stay in the pool for reuse. Begin followed by End with no Add disables every solid
    /// box.
    /// </summary>
    void Hide()
    {
        foreach (GameObject g in _pool)
            if (g.activeSelf) g.SetActive(false);
        if (_pile != null)
        {
            _pile.Begin();
            _pile.End();
            _pile.ClearHover();
        }
    }
}
