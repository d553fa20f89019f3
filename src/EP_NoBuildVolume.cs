using System.Collections.Generic;
using UnityEngine;

namespace BelsaNix;

// Marks the space above a bulk bin or woodpile rack. On its own it does
// nothing: it only supplies the footprint and rim height that NoBuildPatch
// measures against.
public class EP_NoBuildVolume : MonoBehaviour
{
    // Outer width and depth of the rim, in pose coordinates.
    public float Width;
    public float Depth;
    // Height of the rim, in pose coordinates. Free space is measured from
    // here up.
    public float TopY;

    void Start()
    {
        // Only volumes on networked containers take part.
        var nv = GetComponentInParent<ZNetView>();
        // A volume whose ZNetView is missing or not valid never enters Live, so no placement check
        // sees it.
        if (nv == null || !nv.IsValid()) return;
        Live.Add(this);
    }

    void OnDestroy()
    {
        Live.Remove(this);
    }

    // The box in container coordinates: from the rim up, over the footprint
    // with Inset cut off each side.
    internal void GetBox(out Vector3 center, out Vector3 size)
    {
        float inset = NoBuildConfig.Inset.Value;
        // The 0.1 m floors keep the box from collapsing. Width 0.5 with inset 0.3 still gives 0.1.
        float height = Mathf.Max(0.1f, NoBuildConfig.Height.Value);
        size = new Vector3(Mathf.Max(0.1f, Width - 2f * inset), height, Mathf.Max(0.1f, Depth - 2f * inset));
        center = new Vector3(0f, TopY + height * 0.5f, 0f);
    }

    /// <summary>
    /// Filled in Start and emptied in OnDestroy, and read by NoBuildPatch on every placement
    /// update.
    /// </summary>
    internal static readonly List<EP_NoBuildVolume> Live = [];
}
