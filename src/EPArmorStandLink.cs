using System.Reflection;
using UnityEngine;

namespace BelsaNix;

// Ties armor stands worn in a model to the model itself: when the model is destroyed, a worn
// armor stand drops its gear, same as a destroyed vanilla armor stand, instead of vanishing
// with the model. Only the owner of the stand's zdo does this.
public class EPArmorStandLink : MonoBehaviour
{
    // ArmorStand.OnDestroyed is private; it spawns the drops.
    private static readonly MethodInfo OnDestroyedMethod =
        typeof(ArmorStand).GetMethod("OnDestroyed", BindingFlags.Instance | BindingFlags.NonPublic);

    private ArmorStand _stand;

    private void Start()
    {
        _stand = GetComponent<ArmorStand>();
        WearNTear wnt = GetComponentInParent<WearNTear>();
        // Hooks only when a WearNTear sits above and an ArmorStand on this object; otherwise the
        // stand just goes with the model.
        if (wnt != null && _stand != null)
            wnt.m_onDestroyed += OnModelDestroyed;
    }

    private void OnModelDestroyed()
    {
        if (_stand == null || OnDestroyedMethod == null)
            return;
        ZNetView nview = _stand.m_netViewOverride;
        // Restricting to the owner keeps the drops from being spawned by more than one client.
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
            return;
        try
        {
            OnDestroyedMethod.Invoke(_stand, null);
        }
        catch (System.Exception ex)
        {
            // Invoke wraps the method's own exception, so the inner message is logged when there
            // is one.
            Debug.LogWarning("EP Ghost Box: armor stand drop failed, the model is removed anyway: "
                + (ex.InnerException ?? ex).Message);
        }
    }
}
