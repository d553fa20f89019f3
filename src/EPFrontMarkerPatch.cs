using HarmonyLib;
using UnityEngine;

namespace BelsaNix
{
    /// Hides the stock placement marker while a piece with its own front
    /// marker is aimed. Runs after the game has refreshed both visuals.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class EPFrontMarkerPatch
    {
        private static void Postfix(GameObject ___m_placementGhost, GameObject ___m_placementMarkerInstance)
        {
            if (___m_placementGhost == null || ___m_placementMarkerInstance == null)
                return;
            if (___m_placementGhost.GetComponent<EPFrontMarker>() != null)
                ___m_placementMarkerInstance.SetActive(false);
        }
    }
}
