/*
 * Draws a pile of the stored item inside a container and keeps it in step with the container's
 * contents. A second, static class binds the settings for a woodpile rack display. Each
 * EP_BulkBinFill finds its container's inventory in Start and listens for changes. On each change
 * it sums the stack sizes, turns the sum into a count of filled spots out of a shared,
 * config-derived plan, and places pooled clones of a per-prefab template there, along with merged
 * box colliders and a hover box through PileColliders. The plan, scratch arrays and template cache
 * are static and shared by all piles; FillConfig.Changed forces every live pile to redraw. Piles
 * out of range of the local player are hidden and only marked dirty until TickAll, which must be
 * called repeatedly, brings them back into range and rebuilds them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BelsaNix
{
    // Client-side low-poly pile shown inside storage boxes: templates cloned from the item
    // prefab's first LOD, cached under an inactive parent so the mesh-only clones never run.
    // Simulated, not observed: the fill level is computed from the container's slot contents
    // and redrawn on each change.
    public class EP_BulkBinFill : MonoBehaviour
    {
        /// <summary>
        /// Clones of _template reused across redraws. Each keeps the random rotation it got when
        /// created, and spare ones are only deactivated. The whole pool is destroyed only on a type
        /// change or a forced redraw, because the clones copy the old template.
        /// </summary>
        private readonly List<GameObject> _pool = new List<GameObject>();
        private Inventory _inv;
        private GameObject _template;
        private Transform _root;
        /// <summary>
        /// -1 matches no real count or fill, so the first non-forced Redraw cannot be skipped by
        /// the "nothing changed" checks.
        /// </summary>
        private int _lastCount = -1, _lastFilled = -1;
        private string _lastPrefab = "";
        /// <summary>
        /// While _far is set the root is inactive and Redraw only raises _dirty; TickAll clears the
        /// backlog with a forced redraw when the player returns.
        /// </summary>
        private bool _far;
        private bool _dirty;
        private PileColliders _pile;

        // All live piles, for the distance gate in TickAll.
        private static readonly List<EP_BulkBinFill> Live = new List<EP_BulkBinFill>();
        /// <summary>
        /// Keyed by item prefab name, so every pile holding the same item clones one shared
        /// template.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Templates =
            new Dictionary<string, GameObject>();
        /// <summary>
        /// Inactive and kept across scene loads, so templates parented here stay inert and survive.
        /// </summary>
        private static Transform _holder;
        // Measured size of each template's geometry (its LOD0 renderers), used to center and
        // fit it under the display.
        internal static readonly Dictionary<string, Vector3> Dims = new Dictionary<string, Vector3>();

        private const float Cell = 0.25f;
        /// <summary>
        /// World units; both distance checks compare squared lengths against NearRange * NearRange,
        /// so no square root is needed.
        /// </summary>
        private const float NearRange = 70f;

        /// <summary>
        /// Together with the null check on _plan this makes the first EnsurePlan build, and later
        /// ones rebuild only after FillConfig.Version moves.
        /// </summary>
        private static int _planVersion = -1;
        /// <summary>
        /// Plan state is static: all piles share one footprint, one column grid and one ordered
        /// spot list, since all of it derives from global FillConfig values.
        /// </summary>
        private static List<Col> _cols;
        private static List<Spot> _plan;
        private static float _size, _spacing, _restY, _dy, _hx, _hz;
        private static int _nx, _nz;
        private static float _cellX, _cellZ;
        /// <summary>
        /// Number of planned spots at each level, index = level; UpdateCollision uses it to count
        /// completed levels.
        /// </summary>
        private static List<int> _levelCount;
        /// <summary>
        /// Scratch arrays sized to the column count and reallocated only when that count changes.
        /// </summary>
        private static int[] _nEff = new int[0];
        private static bool[] _taken = new bool[0];
        private static int[] _levels = new int[0];
        /// <summary>
        /// Filled by Layout and read by UpdateHover and Show within that same call.
        /// </summary>
        private static readonly List<Vector3> SpotBuf = new List<Vector3>(256);

        static EP_BulkBinFill()
        {
            // The static constructor runs once for the type, so there is one subscription for all
            // piles. Forcing makes each pile fetch its template again and re-run EnsurePlan
            // against the new Version.
            FillConfig.Changed += () =>
            {
                foreach (var b in Live) b.Redraw(true);
            };
        }

        private void Start()
        {
            var container = GetComponentInParent<Container>();
            _inv = container != null ? container.GetInventory() : null;
            // Returning here skips the Live registration and the change subscription, so a pile
            // without a container inventory never draws.
            if (_inv == null) { enabled = false; return; }
            _root = new GameObject("EP_Fill").transform;
            _root.SetParent(transform, false);
            _pile = new PileColliders(transform);
            _inv.m_onChanged += OnChanged;
            Live.Add(this);
            var pl = Player.m_localPlayer;
            // With no local player yet, the pile counts as near and draws at once.
            _far = pl != null && (transform.position - pl.transform.position).sqrMagnitude > NearRange * NearRange;
            if (_far)
            {
                _root.gameObject.SetActive(false);
                _dirty = true;
                return;
            }
            Redraw(true);
        }

        // Hide while the player is far, and rebuild anything that changed while hidden.
        internal static void TickAll()
        {
            var pl = Player.m_localPlayer;
            if (pl == null || Live.Count == 0) return;
            Vector3 p = pl.transform.position;
            foreach (var f in Live)
            {
                bool far = (f.transform.position - p).sqrMagnitude > NearRange * NearRange;
                // Only transitions matter, so piles that stay near or stay far cost one distance
                // check per tick.
                if (far == f._far) continue;
                f._far = far;
                if (f._root != null) f._root.gameObject.SetActive(!far);
                // Changes made while hidden were not tracked in detail, hence a forced rebuild
                // instead of the cheap comparison.
                if (!far && f._dirty) f.Redraw(true);
            }
        }

        private void OnDestroy()
        {
            // Detach from the inventory event so it does not keep calling into a destroyed
            // component.
            if (_inv != null) _inv.m_onChanged -= OnChanged;
            Live.Remove(this);
        }

        private void OnChanged()
        {
            // Redraw reads GetAllItems itself and stays cheap when nothing relevant changed.
            Redraw(false);
        }

        /// <summary>
        /// Non-forced calls exit early when the total count and item type are unchanged, or when
        /// the computed fill level is unchanged; forced calls always lay out again.
        /// </summary>
        private void Redraw(bool force)
        {
            if (_inv == null) return;
            if (_far) { _dirty = true; return; }
            var items = _inv.GetAllItems();
            if (items.Count == 0)
            {
                // Empty boxes hide once; later non-forced empty calls see _lastCount 0 and do
                // nothing.
                if (_lastCount != 0 || force) { Hide(); _lastCount = 0; _lastFilled = 0; _lastPrefab = ""; }
                return;
            }
            // The item type comes from the first slot only, while count sums the stacks of every
            // slot regardless of type.
            var proto = items[0];
            int count = 0;
            foreach (var x in items) count += x.m_stack;
            string prefab = proto.m_dropPrefab != null ? proto.m_dropPrefab.name : "";
            if (!force && count == _lastCount && prefab == _lastPrefab) return;
            _lastCount = count;
            _dirty = false;
            bool typeChanged = prefab != _lastPrefab;
            if (typeChanged || force)
            {
                _lastPrefab = prefab;
                _template = TemplateFor(proto.m_dropPrefab);
                foreach (var t in _pool) Destroy(t);
                _pool.Clear();
            }
            // No template (no drop prefab, or no usable mesh) leaves the box looking empty.
            if (_template == null) { Hide(); return; }

            EnsurePlan();
            // Capacity is the whole grid filled with maximal stacks of the first item, e.g. 4x2
            // slots with stacks of 50 gives 400; Max keeps it at least 1 for the division below.
            int capacity = Mathf.Max(1, _inv.GetWidth() * _inv.GetHeight() * proto.m_shared.m_maxStackSize);
            // Ceiling of count * spots / capacity in long to avoid int overflow: 100 items, 120
            // spots, capacity 400 gives (12000 + 399) / 400 = 30.
            long wanted = ((long)count * _plan.Count + capacity - 1) / capacity;
            // A non-empty box always shows at least one piece, and never more than the plan holds.
            int filled = (int)Math.Min(_plan.Count, Math.Max(1L, wanted));
            if (!force && !typeChanged && filled == _lastFilled) return;
            _lastFilled = filled;
            Layout(filled);
        }

        // --- Layout -------------------------------------------------------

        private static void EnsurePlan()
        {
            if (_planVersion == FillConfig.Version && _plan != null) return;
            _planVersion = FillConfig.Version;
            _hx = FillConfig.HalfX.Value; _hz = FillConfig.HalfZ.Value;
            // _size is a piece's target extent; _dy, the vertical step between levels, is 0.55 of
            // it, and the lowest and highest piece centres sit 0.35 of it inside floor and rim.
            _size = 0.2875f * FillConfig.PieceScale.Value;
            _spacing = Mathf.Max(0.05f, _size * FillConfig.Packing.Value);
            _dy = _size * 0.55f;
            float floor = FillConfig.FloorY.Value;
            // The rim is kept at least 0.1 above the floor so every column has room for one level.
            float rim = Mathf.Max(floor + 0.1f, FillConfig.RimY.Value);
            _restY = floor + _size * 0.35f;
            float top = rim - _size * 0.35f;
            // Columns per axis; half-width 0.5 with spacing 0.2875 gives floor(3.48) = 3, and
            // _cellX then spreads them evenly as 1/3 each.
            _nx = Mathf.Max(1, Mathf.FloorToInt(2f * _hx / _spacing));
            _nz = Mathf.Max(1, Mathf.FloorToInt(2f * _hz / _spacing));
            _cellX = 2f * _hx / _nx; _cellZ = 2f * _hz / _nz;
            _cols = new List<Col>(_nx * _nz);
            _plan = new List<Spot>();
            // Columns are stored c-major, so column (c, r) has index c * _nz + r, which
            // UpdateCollision relies on.
            for (int c = 0; c < _nx; c++)
                for (int r = 0; r < _nz; r++)
                {
                    var col = new Col
                    {
                        X = -_hx + (c + 0.5f) * _cellX,
                        Z = -_hz + (r + 0.5f) * _cellZ,
                        Edge = c == 0 || r == 0 || c == _nx - 1 || r == _nz - 1
                    };
                    col.Mound = MoundHeight(col.X, col.Z);
                    float colTop = top + col.Mound;
                    // Levels that fit below this column's raised top, e.g. floor 0, rim 1, size
                    // 0.2875, no mound: (0.899 - 0.101) / 0.158 = 5.05, so 6 levels.
                    col.Levels = Mathf.Max(1, Mathf.FloorToInt((colTop - _restY) / _dy) + 1);
                    _cols.Add(col);
                }
            var sorted = new List<KeyValuePair<float, Spot>>();
            for (int c = 0; c < _cols.Count; c++)
                for (int lv = 0; lv < _cols[c].Levels; lv++)
                    sorted.Add(new KeyValuePair<float, Spot>(
                        lv + Rnd(c * 977 + lv, 20) * 0.98f,
                        new Spot { Col = c, Level = lv }));
            sorted.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var e in sorted) _plan.Add(e.Value);
            _levelCount = new List<int>();
            // Because the plan is level-ordered, the first levelCount[0] + ... + levelCount[k-1]
            // spots are exactly levels 0 to k-1.
            foreach (var s in _plan)
            {
                while (_levelCount.Count <= s.Level) _levelCount.Add(0);
                _levelCount[s.Level]++;
            }
        }

        /// <summary>
        /// Extra column height from a plateau at the centre falling to zero near the walls.
        /// </summary>
        private static float MoundHeight(float x, float z)
        {
            float minR = Mathf.Min(_hx, _hz);
            float qx = Mathf.Abs(x) / _hx, qz = Mathf.Abs(z) / _hz;
            float exp = Mathf.Lerp(12f, 2f, FillConfig.MoundBulge.Value);
            // Superellipse radius in normalized coordinates: exponent 12 (no bulge) gives a
            // near-square contour, 2 (full bulge) an ellipse; the centre is 0 and the footprint
            // edge midpoints are 1.
            float r = Mathf.Pow(Mathf.Pow(qx, exp) + Mathf.Pow(qz, exp), 1f / exp);
            float peak = Mathf.Clamp(FillConfig.PeakSize.Value * 0.5f / minR, 0f, 0.95f);
            // Edge is kept at least 0.05 beyond the peak so the division below never reaches zero.
            float edge = Mathf.Clamp(1f - FillConfig.MoundInset.Value / minR, peak + 0.05f, 1f);
            float t = Mathf.Clamp01((r - peak) / (edge - peak));
            // Inside the peak t is 0 and the height is MoundMax; at or beyond the edge t is 1 and
            // the height is 0; MoundCurve shapes the slope between.
            return FillConfig.MoundMax.Value * Mathf.Pow(1f - t, FillConfig.MoundCurve.Value);
        }

        private void Layout(int filled)
        {
            if (_levels.Length != _cols.Count) _levels = new int[_cols.Count];
            else Array.Clear(_levels, 0, _levels.Length);
            // Within one column the plan lists level 0 before 1 before 2, so the count of filled
            // spots per column is also its filled height.
            for (int i = 0; i < filled; i++) _levels[_plan[i].Col]++;
            float floor = FillConfig.FloorY.Value;
            int visibleLayers = FillConfig.Layers.Value;
            bool sides = FillConfig.FillSides.Value;
            SpotBuf.Clear();
            for (int c = 0; c < _cols.Count; c++)
            {
                int topLv = _levels[c]; if (topLv == 0) continue;
                var col = _cols[c];
                for (int k = topLv - 1; k >= 0; k--)
                {
                    float y = _restY + k * _dy;
                    // Below the visible top layers only edge pieces that show through wall gaps stay.
                    if (k < topLv - visibleLayers && !(sides && col.Edge && InGap(y, floor))) continue;
                    // Odd levels shift by half a spacing on both x and z, so pieces sit over the
                    // gaps of the level below.
                    float jx = k % 2 == 1 ? 0.5f * _spacing : 0f;
                    // The seed depends only on column and level, so a piece lands at the same
                    // jittered position on every redraw.
                    SpotBuf.Add(Scatter(c * 977 + k, col.X + jx, y, col.Z + jx,
                                        _hx, _hz, _size, _spacing));
                }
            }
            // Collision and hover are refreshed before the clones move, all from the same fill
            // count and SpotBuf.
            UpdateCollision(filled);
            UpdateHover(SpotBuf);
            Show(SpotBuf, _size);
        }

        /// <summary>
        /// The hover box spans the whole footprint from the floor to the top of the highest piece,
        /// half its size above its centre.
        /// </summary>
        private void UpdateHover(List<Vector3> spots)
        {
            if (_pile == null) return;
            if (spots.Count == 0) { _pile.ClearHover(); return; }
            float topOfPile = float.MinValue;
            foreach (var s in spots)
                if (s.y > topOfPile) topOfPile = s.y;
            topOfPile += _size * 0.5f;
            float floor = FillConfig.FloorY.Value;
            _pile.SetHover(new Vector3(FillConfig.CenterX.Value, (floor + topOfPile) * 0.5f, FillConfig.CenterZ.Value),
                new Vector3(2f * _hx, topOfPile - floor, 2f * _hz));
        }

        // Colliders cover only completed levels; neighbouring columns of equal height are merged
        // into boxes, growing along z first and then along x.
        private void UpdateCollision(int filled)
        {
            if (_pile == null) return;
            _pile.Begin();
            int full = 0;
            // Counts completed levels: with levelCount [9, 9, 7] and 20 filled, 9 ≤ 20 and 18 ≤ 20
            // pass but 25 > 20 stops, so full = 2.
            for (int used = 0; full < _levelCount.Count && used + _levelCount[full] <= filled; used += _levelCount[full], full++) { }
            if (full > 0)
            {
                if (_nEff.Length != _cols.Count)
                {
                    _nEff = new int[_cols.Count];
                    _taken = new bool[_cols.Count];
                }
                else Array.Clear(_taken, 0, _taken.Length);
                // Columns shorter than full get boxes only as high as their own levels.
                for (int i = 0; i < _cols.Count; i++) _nEff[i] = Math.Min(_cols[i].Levels, full);
                var center = new Vector3(FillConfig.CenterX.Value, 0f, FillConfig.CenterZ.Value);
                float floor = FillConfig.FloorY.Value;
                // Greedy merge: each untaken cell starts a box that first runs along z over equal
                // heights, then widens along x while the whole z run in the next column matches.
                for (int c = 0; c < _nx; c++)
                    for (int r = 0; r < _nz; r++)
                    {
                        int idx = c * _nz + r;
                        int h = _nEff[idx];
                        if (_taken[idx] || h == 0) continue;
                        int rEnd = r;
                        while (rEnd + 1 < _nz && !_taken[c * _nz + rEnd + 1] && _nEff[c * _nz + rEnd + 1] == h) rEnd++;
                        int cEnd = c;
                        bool grow = true;
                        while (grow && cEnd + 1 < _nx)
                        {
                            for (int rr = r; rr <= rEnd; rr++)
                            {
                                int next = (cEnd + 1) * _nz + rr;
                                if (_taken[next] || _nEff[next] != h) { grow = false; break; }
                            }
                            if (grow) cEnd++;
                        }
                        for (int cc = c; cc <= cEnd; cc++)
                            for (int rr = r; rr <= rEnd; rr++)
                                _taken[cc * _nz + rr] = true;
                        // Box top is the centre of level h-1 plus half a piece; its bottom is the
                        // floor, and x/z bounds are cell edges.
                        float top = _restY + (h - 1) * _dy + _size * 0.5f;
                        float x0 = -_hx + c * _cellX, x1 = -_hx + (cEnd + 1) * _cellX;
                        float z0 = -_hz + r * _cellZ, z1 = -_hz + (rEnd + 1) * _cellZ;
                        _pile.Add(center + new Vector3((x0 + x1) * 0.5f, (floor + top) * 0.5f, (z0 + z1) * 0.5f),
                                  new Vector3(x1 - x0, top - floor, z1 - z0));
                    }
            }
            _pile.End();
        }

        private static bool InGap(float y, float floor)
        {
            // C# % keeps the dividend's sign, so adding 0.4 and taking % again puts d in [0, 0.4)
            // even below the floor.
            float d = ((y - (floor + 0.1f)) % 0.4f + 0.4f) % 0.4f;
            if (d > 0.2f) d -= 0.4f;
            // Folds d to [-0.2, 0.2]; e.g. floor 0, y 0.55 gives 0.45 % 0.4 = 0.05, inside 0.12,
            // so true; y 0.3 gives d 0.2, so false.
            return Mathf.Abs(d) < 0.12f;
        }

        /// <summary>
        /// Deterministic hash of (k, axis) to a float in [0, 1]; the same inputs always give the
        /// same value, which keeps plans, jitter and rotations stable across redraws.
        /// </summary>
        internal static float Rnd(int k, int axis)
        {
            // unchecked lets the uint multiplications wrap instead of throwing under overflow
            // checking.
            unchecked
            {
                uint h = (uint)k * 0x9E3779B1u ^ (uint)(axis + 1) * 0x85EBCA77u;
                h = (h ^ (h >> 15)) * 0x85EBCA77u;
                h = (h ^ (h >> 13)) * 0xC2B2AE3Du;
                // The low 24 bits divided by 2^24 - 1 give 0 to 1 inclusive.
                return ((h ^ (h >> 16)) & 0xFFFFFFu) / 16777215f;
            }
        }

        private static Vector3 Scatter(int k, float x, float y, float z, float hx, float hz,
                                       float size, float spacing)
        {
            // Horizontal jitter reaches half a spacing times the Scatter setting; vertical jitter
            // is 30% of that.
            float amp = spacing * 0.5f * FillConfig.Scatter.Value;
            float margin = size * 0.4f;
            x += (Rnd(k, 0) * 2 - 1) * amp;
            z += (Rnd(k, 1) * 2 - 1) * amp;
            y += (Rnd(k, 2) * 2 - 1) * amp * 0.3f;
            // Only x and z are clamped, keeping 40% of a piece size inside the footprint walls; y
            // is left as jittered.
            x = Mathf.Clamp(x, -hx + margin, hx - margin);
            z = Mathf.Clamp(z, -hz + margin, hz - margin);
            return new Vector3(x, y, z);
        }

        // --- Display ------------------------------------------------------

        private void Hide()
        {
            foreach (var t in _pool)
                if (t.activeSelf) t.SetActive(false);
            if (_pile != null)
            {
                // Begin followed straight by End, with nothing added between, leaves the pile with
                // no colliders.
                _pile.Begin();
                _pile.End();
                _pile.ClearHover();
            }
        }

        private void Show(List<Vector3> spots, float size)
        {
            Vector3 c = new Vector3(FillConfig.CenterX.Value, 0f, FillConfig.CenterZ.Value);
            // Clones are only added, never removed here, so the pool holds as many as the fullest
            // layout seen since the last template change.
            while (_pool.Count < spots.Count)
            {
                var go = Instantiate(_template, _root, false);
                // The rotation seed depends only on the clone's pool index, and the rotation is
                // set once, so a clone keeps its orientation on later redraws.
                int k = _pool.Count + 5000;
                go.transform.localRotation = Quaternion.Euler(Rnd(k, 10) * 360f,
                                                              Rnd(k, 11) * 360f,
                                                              Rnd(k, 12) * 360f);
                _pool.Add(go);
            }
            for (int i = 0; i < _pool.Count; i++)
            {
                var go = _pool[i];
                if (i < spots.Count)
                {
                    go.transform.localPosition = spots[i] + c;
                    // Templates are normalized to a largest dimension of 1, so this scale makes a
                    // piece between 0.88 and 1.12 times _size across.
                    go.transform.localScale = Vector3.one * size * (0.88f + Rnd(i + 5000, 13) * 0.24f);
                    if (!go.activeSelf) go.SetActive(true);
                }
                else if (go.activeSelf) go.SetActive(false);
            }
        }

        /// <summary>
        /// Builds a mesh-only copy of an item prefab's visible geometry, scaled to unit size and
        /// centred on its pivot, and caches it by prefab name.
        /// </summary>
        internal static GameObject TemplateFor(GameObject itemPrefab)
        {
            if (itemPrefab == null) return null;
            GameObject cached;
            // Destroyed Unity objects compare equal to null, so a stale cache entry is rebuilt
            // rather than returned.
            if (Templates.TryGetValue(itemPrefab.name, out cached) && cached != null) return cached;
            if (_holder == null)
            {
                var holder = new GameObject("EP_FillTemplates");
                holder.SetActive(false);
                DontDestroyOnLoad(holder);
                _holder = holder.transform;
            }
            var lod0 = new HashSet<Renderer>();
            var lodGroup = itemPrefab.GetComponentInChildren<LODGroup>(true);
            if (lodGroup != null)
            {
                var lods = lodGroup.GetLODs();
                if (lods.Length != 0)
                    foreach (var r in lods[0].renderers)
                        if (r != null) lod0.Add(r);
            }
            var tpl = new GameObject("EP_Fill_" + itemPrefab.name);
            tpl.transform.SetParent(_holder, false);
            var model = new GameObject("model").transform;
            model.SetParent(tpl.transform, false);
            var bounds = default(Bounds);
            bool any = false;
            foreach (var mr in itemPrefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                // When the prefab has a LODGroup with LOD0 renderers, only those are copied;
                // otherwise every MeshRenderer, inactive ones included, is.
                if (lod0.Count > 0 && !lod0.Contains(mr)) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                // The part's transform relative to the prefab root, so the copied parts keep their
                // layout wherever the prefab itself sits.
                Matrix4x4 m = itemPrefab.transform.worldToLocalMatrix * mr.transform.localToWorldMatrix;
                var part = new GameObject(mr.gameObject.name);
                part.transform.SetParent(model, false);
                part.transform.localPosition = m.GetColumn(3);
                part.transform.localRotation = m.rotation;
                part.transform.localScale = m.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                var mb = mf.sharedMesh.bounds;
                // The eight corners of each mesh's local bounds, taken into root space, give a box
                // around all copied parts.
                for (int i = 0; i < 8; i++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = m.MultiplyPoint3x4(corner);
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            // Nothing is cached on failure, so the next call for this prefab tries again.
            if (!any) { Destroy(tpl); return null; }
            float biggest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            float scale = biggest > 0.0001f ? 1f / biggest : 1f;
            // Largest side becomes 1 and the centre moves to the origin: bounds size (0.4, 0.2,
            // 0.1) centred at (0, 0.1, 0) gives scale 2.5 and position (0, -0.25, 0).
            model.localScale = Vector3.one * scale;
            model.localPosition = -bounds.center * scale;
            Templates[itemPrefab.name] = tpl;
            // Stores the unscaled size, before normalization.
            Dims[itemPrefab.name] = bounds.size;
            return tpl;
        }

        /// <summary>
        /// One grid column: centre X/Z in footprint space, mound bonus height, whether it lies on
        /// the outer ring, and how many levels fit.
        /// </summary>
        private struct Col { public float X, Z, Mound; public bool Edge; public int Levels; }

        /// <summary>
        /// One planned piece position: column index into _cols and level within that column.
        /// </summary>
        private struct Spot { public int Col, Level; }
    }

    /// <summary>
    /// Binds the woodpile rack display settings and announces any change to them through Version
    /// and Changed.
    /// </summary>
    internal static class WoodFillConfig
    {
        internal static ConfigEntry<float> EdgeAllowance, FloorY, RimY, LogLength,
                                           Packing, Scatter, Roll, CenterX, CenterZ;
        internal static ConfigEntry<int> MoundRows;
        /// <summary>
        /// Raised on every setting change, so a cached layout compared against Version can tell it
        /// is stale.
        /// </summary>
        internal static int Version;
        internal static event Action Changed;

        /// <summary>
        /// Must run before the entries are read; until then the static ConfigEntry fields are null.
        /// </summary>
        internal static void Bind(BaseUnityPlugin p)
        {
            EdgeAllowance = p.Config.Bind("Woodpile rack fill display", "Edge allowance", 0f,
                "How far logs may reach into the slanted side beams (the V). Each layer holds as " +
                "many logs as fit between the beams at that height. Positive = more logs, negative = fewer and more clearance.");
            FloorY = p.Config.Bind("Woodpile rack fill display", "Stack bottom", 0.5f,
                "Height where the lowest logs start. 0.5 puts them on top of the low log walls at the " +
                "front and back.");
            RimY = p.Config.Bind("Woodpile rack fill display", "Stack top", 2f,
                "Height of the top of the highest logs.");
            LogLength = p.Config.Bind("Woodpile rack fill display", "Log length", 2.5f,
                "Every log is stretched or shrunk along its length to this (thickness stays natural). " +
                "2.5 reaches the outside of the front and back log walls.");
            Packing = p.Config.Bind("Woodpile rack fill display", "Packing", 1f,
                "Distance between neighbouring logs as a fraction of a log's thickness. " +
                "Lower pushes logs into each other, 1 = touching.");
            Scatter = p.Config.Bind("Woodpile rack fill display", "Scatter", 1f,
                "How untidy the stack is: logs slide a little front to back and sideways and turn a " +
                "few degrees. 0 = neat.");
            // Bind limits Roll to 0 through 180 through AcceptableValueRange.
            Roll = p.Config.Bind("Woodpile rack fill display", "Log roll", 180f,
                new ConfigDescription(
                    "How far each log is turned around its own length (front to back), at random, so " +
                    "the log ends do not all look alike. 180 = any angle, 0 = all the same way up.",
                    new AcceptableValueRange<float>(0f, 180f)));
            MoundRows = p.Config.Bind("Woodpile rack fill display", "Rows above the top", 1,
                new ConfigDescription(
                    "Extra rows of logs resting on the top layer, each with one log fewer than the row " +
                    "below (a heap into the free space above the rack, never higher than the free " +
                    "space allows). 0 = flat top.",
                    new AcceptableValueRange<int>(0, 4)));
            // MoundRows is an int entry, so it gets its own handler; the loop below covers the
            // nine float entries, giving every setting the same bump-and-notify.
            MoundRows.SettingChanged += (_, __) => { Version++; Changed?.Invoke(); };

            CenterX = p.Config.Bind("Woodpile rack fill display", "Center X", 0f,
                "Shifts the stack sideways.");
            CenterZ = p.Config.Bind("Woodpile rack fill display", "Center Z", 0f,
                "Shifts the stack front to back.");

            foreach (var e in new[] { EdgeAllowance, FloorY, RimY, LogLength, Packing, Scatter,
                                      Roll, CenterX, CenterZ })
                e.SettingChanged += (_, __) => { Version++; Changed?.Invoke(); };
        }
    }
}
