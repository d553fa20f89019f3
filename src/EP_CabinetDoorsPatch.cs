using HarmonyLib;

namespace BelsaNix;

// When a container stops being in use, a cabinet on it closes its doors.
[HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
internal static class EP_CabinetDoorsPatch
{
    static void Postfix(Container __instance, bool inUse)
    {
        // Opening does nothing. The doors close only when use ends.
        if (inUse || __instance == null) return;
        var cabinet = __instance.GetComponent<EP_Cabinet>();
        if (cabinet != null) cabinet.CloseDoors();
    }
}
