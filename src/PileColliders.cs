/*
 * Keeps reusable solid boxes as components of one child object on the "piece" layer, plus a hover
 * box on "piece_nonsolid" that is made on first use. A rebuild calls Begin, then Add once per box,
 * then End, which disables the unused boxes but keeps them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelsaNix;

// Box colliders matching the pile on a container, plus one non-solid hover
// box over it.
internal sealed class PileColliders
{
    private readonly GameObject _go;
    private readonly List<BoxCollider> _boxes = new();
    private int _used;
    private BoxCollider _hover;

    internal PileColliders(Transform parent)
    {
        _go = new GameObject("EP_PileCollision");
        _go.layer = LayerMask.NameToLayer("piece");
        _go.transform.SetParent(parent, false);
    }

    internal void SetHover(Vector3 center, Vector3 size)
    {
        if (_hover == null)
        {
            var go = new GameObject("EP_PileHover");
            go.layer = LayerMask.NameToLayer("piece_nonsolid");
            // Parented beside the solid-box object, so the hover centre is in the same parent
            // space as the boxes.
            go.transform.SetParent(_go.transform.parent, false);
            _hover = go.AddComponent<BoxCollider>();
        }
        _hover.center = center;
        _hover.size = size;
        if (!_hover.enabled) _hover.enabled = true;
    }

    internal void ClearHover()
    {
        if (_hover != null && _hover.enabled) _hover.enabled = false;
    }

    internal void Begin() => _used = 0;

    /// <summary>
    /// Boxes are reused in order. A second pass with fewer Adds reuses the first ones, and End
    /// disables the rest.
    /// </summary>
    internal void Add(Vector3 center, Vector3 size)
    {
        BoxCollider box;
        if (_used < _boxes.Count) box = _boxes[_used];
        else { box = _go.AddComponent<BoxCollider>(); _boxes.Add(box); }
        _used++;
        box.center = center;
        box.size = size;
        if (!box.enabled) box.enabled = true;
    }

    internal void End()
    {
        for (int i = _used; i < _boxes.Count; i++)
            if (_boxes[i].enabled) _boxes[i].enabled = false;
    }
}
