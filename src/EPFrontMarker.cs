using UnityEngine;

namespace BelsaNix
{
    /// A placement-ghost child drawing the standard build arrow
    /// in front of a custom piece.
    public class EPFrontMarker : MonoBehaviour
    {
        /// <summary>
        /// In the ghost's local space: 1.6 forward and 0.05 up.
        /// </summary>
        public Vector3 Offset = new Vector3(0f, 0.05f, 1.6f);
        public float Scale = 1f;

        private GameObject _marker;

        private void Start()
        {
            // Only the placement ghost, which has no valid network view, shows the marker.
            ZNetView nview = GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
                return;
            // The arrow is borrowed from the Player prefab's m_placeMarker. Without it, nothing is
            // drawn.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            Player player = prefab != null ? prefab.GetComponent<Player>() : null;
            GameObject arrow = player != null ? player.m_placeMarker : null;
            if (arrow == null)
                return;
            _marker = Instantiate(arrow, transform);
            _marker.SetActive(true);
            _marker.transform.localPosition = Offset;
            // Maps the marker's z axis to the ghost's up and its y axis to the ghost's forward.
            _marker.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
            _marker.transform.localScale = Vector3.one * Scale;
        }
    }
}
