/*
 * Stops a marked custom piece from being placed into furniture. A Harmony postfix on the player's
 * ghost update reads the placement status the game has just computed. When that status is Valid
 * and the ghost carries the EPBlockedByFurniture marker, OverlapsFurniture tests the ghost's
 * colliders against nearby furniture colliders. A deep enough overlap turns the status to Invalid
 * and highlights the ghost. Both collider buffers are static and reused on every call rather than
 * allocated.
 */
using UnityEngine;

namespace BelsaNix
{
    /// A custom piece marked here cannot be placed where its colliders
    /// overlap a furniture-class piece beyond a small tolerance.
    public class EPBlockedByFurniture : MonoBehaviour { }

    [HarmonyLib.HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class EPBlockedByFurniturePatch
    {
        /// <summary>
        /// Shared result buffer for the sphere query. Unity fills at most these 64 slots, so any
        /// further nearby colliders are not examined.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        private static readonly System.Collections.Generic.List<Collider> Own =
            new System.Collections.Generic.List<Collider>(64);

        // Tolerance for pieces that merely touch.
        private const float MaxPenetration = 0.05f;

        // A cabinet may overlap another cabinet a little more when that
        // cabinet is not well in front of it.
        private const float CabinetPenetration = 0.25f;
        /// <summary>
        /// Compared with the other cabinet's position along the ghost's local forward axis. A value
        /// below 0.3 counts as beside or behind the ghost rather than in front of it.
        /// </summary>
        private const float SideLimit = 0.3f;

        /// <summary>
        /// Layer mask for the two piece layers, built on first use. Zero means it has not been
        /// built yet.
        /// </summary>
        private static int _mask;

        /// Runs after the game's check, and only ever downgrades to Invalid, so
        /// vanilla placement status stays fully intact everywhere else.
        private static void Postfix(GameObject ___m_placementGhost, ref Player.PlacementStatus ___m_placementStatus)
        {
            GameObject ghost = ___m_placementGhost;
            if (ghost == null || !ghost.activeInHierarchy)
                return;
            // Only a placement the game already accepts is examined, so every other status is left
            // untouched.
            if (___m_placementStatus != Player.PlacementStatus.Valid)
                return;
            if (ghost.GetComponent<EPBlockedByFurniture>() == null)
                return;
            if (!OverlapsFurniture(ghost))
                return;

            ___m_placementStatus = Player.PlacementStatus.Invalid;
            Piece piece = ghost.GetComponent<Piece>();
            if (piece != null)
                piece.SetInvalidPlacementHeightlight(true);
        }

        private static bool OverlapsFurniture(GameObject ghost)
        {
            if (_mask == 0)
                _mask = LayerMask.GetMask("piece", "piece_nonsolid");

            bool ghostIsBin = ghost.GetComponent<EP_BulkBin>() != null;
            bool isCabinet = ghost.GetComponent<EP_Cabinet>() != null;

            // Refills the shared list with each collider on the ghost and its children. These are
            // the shapes tested against every neighbor.
            ghost.GetComponentsInChildren(Own);
            // Candidates are colliders on the piece layers within 6 units of the ghost's pivot.
            int count = Physics.OverlapSphereNonAlloc(ghost.transform.position, 6.0f, Hits, _mask);
            for (int i = 0; i < count; i++)
            {
                Collider other = Hits[i];
                if (other == null)
                    continue;

                Piece piece = other.GetComponentInParent<Piece>();
                if (piece == null || piece.gameObject == ghost)
                    continue;
                if (!IsFurniture(piece))
                    continue;

                // One bulk bin never blocks another.
                if (ghostIsBin && piece.GetComponent<EP_BulkBin>() != null)
                    continue;

                // Example: a chest overlapped by 0.1 blocks, since 0.1 > 0.05. Two cabinets
                // overlapping by 0.1, with the other's pivot at local z 0.1 (under 0.3), are
                // allowed, since 0.1 stays within 0.25. At local z 1.0 the same overlap blocks.
                float limit = MaxPenetration;
                if (isCabinet && piece.GetComponent<EP_Cabinet>() != null
                    && ghost.transform.InverseTransformPoint(piece.transform.position).z < SideLimit)
                    limit = CabinetPenetration;

                foreach (Collider ownCollider in Own)
                {
                    if (ownCollider == null || !ownCollider.enabled)
                        continue;
                    // ComputePenetration is true only for touching shapes, and distance is the
                    // depth needed to separate them. The first pair deeper than the limit ends the
                    // whole search.
                    if (Physics.ComputePenetration(ownCollider, ownCollider.transform.position,
                            ownCollider.transform.rotation, other,
                            other.transform.position, other.transform.rotation,
                            out _, out float distance) && distance > limit)
                        return true;
                }
            }
            return false;
        }

        private static bool IsFurniture(Piece p)
        {
            // A piece counts as furniture when it carries any of these ten gameplay components.
            return p.GetComponent<Container>() != null
                   || p.GetComponent<CraftingStation>() != null
                   || p.GetComponent<Smelter>() != null
                   || p.GetComponent<CookingStation>() != null
                   || p.GetComponent<Fermenter>() != null
                   || p.GetComponent<Beehive>() != null
                   || p.GetComponent<Bed>() != null
                   || p.GetComponent<Fireplace>() != null
                   || p.GetComponent<ArmorStand>() != null
                   || p.GetComponent<ItemStand>() != null;
        }
    }
}
