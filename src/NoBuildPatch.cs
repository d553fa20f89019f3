using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BelsaNix;

// Runs after the game's placement check: a ghost that is still valid is
// checked against each nearby volume and marked invalid only if it reaches
// more than MaxPenetration into one. A volume's free space has Inset cut off
// each side, so a column or beam can still straddle the border.
[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class NoBuildPatch
{
    /// <summary>
    /// Pieces that only touch or sit flush against the space stay valid.
    /// </summary>
    private const float MaxPenetration = 0.05f;
    private static BoxCollider _probe;
    static readonly List<Collider> Own = new(16);

    /// <summary>
    /// Harmony fills the triple-underscore parameters from the Player's private fields. The ref
    /// lets the status be overwritten.
    /// </summary>
    static void Postfix(GameObject ___m_placementGhost, ref Player.PlacementStatus ___m_placementStatus)
    {
        if (EP_NoBuildVolume.Live.Count == 0 || !NoBuildConfig.Enabled.Value) return;
        GameObject ghost = ___m_placementGhost;
        // This only turns Valid into Invalid and never makes a placement valid.
        if (ghost == null || !ghost.activeInHierarchy || ___m_placementStatus != Player.PlacementStatus.Valid) return;

        Vector3 ghostPosition = ghost.transform.position;
        // Only measure the ghost against volumes that are close to it.
        bool measured = false;

        for (int i = 0; i < EP_NoBuildVolume.Live.Count; i++)
        {
            EP_NoBuildVolume v = EP_NoBuildVolume.Live[i];
            if (v == null) continue;
            // A 12 m cull skips distant volumes before any collider work.
            if ((v.transform.position - ghostPosition).sqrMagnitude > 12f * 12f) continue;

            // The ghost's colliders are collected once per call, and only
            // when a volume is actually near.
            if (!measured)
            {
                // Own is static and reused to avoid allocating. The true also picks up inactive
                // children.
                ghost.GetComponentsInChildren(true, Own);
                measured = true;
            }

            if (!Overlaps(v)) continue;

            ___m_placementStatus = Player.PlacementStatus.Invalid;
            var piece = ghost.GetComponent<Piece>();
            if (piece != null) piece.SetInvalidPlacementHeightlight(true);
            return;
        }
    }

    private static bool Overlaps(EP_NoBuildVolume v)
    {
        // Created once and kept across scene loads. It stays disabled between tests so it never
        // collides with anything.
        if (_probe == null)
        {
            var go = new GameObject("EP_NoBuildProbe");
            Object.DontDestroyOnLoad(go);
            _probe = go.AddComponent<BoxCollider>();
            _probe.isTrigger = true;
            _probe.enabled = false;
        }

        // GetBox is container coordinates. Build the world-space box this
        // probe will do the penetration test against.
        Vector3 local, size;
        v.GetBox(out local, out size);
        Transform t = v.transform;
        Vector3 lossy = t.lossyScale;
        Vector3 worldCenter = t.TransformPoint(local);
        // The scale goes into the size and the probe's own scale is one, so the scale is applied
        // only once.
        _probe.size = new Vector3(size.x * lossy.x, size.y * lossy.y, size.z * lossy.z);
        _probe.transform.SetPositionAndRotation(worldCenter, t.rotation);
        // The size already carries the volume's scale.
        _probe.transform.localScale = Vector3.one;
        _probe.enabled = true;

        bool hit = false;
        try
        {
            for (int i = 0; i < Own.Count; i++)
            {
                Collider c = Own[i];
                if (c == null || !c.enabled || c.isTrigger) continue;
                // Contact no deeper than MaxPenetration is allowed.
                if (Physics.ComputePenetration(c, c.transform.position, c.transform.rotation, _probe, _probe.transform.position, _probe.transform.rotation, out _, out float amount))
                    if (amount > MaxPenetration){hit = true; break;}
            }
        }
        finally
        {
            // The probe is disabled even if a test throws.
            _probe.enabled = false;
        }
        return hit;
    }
}
