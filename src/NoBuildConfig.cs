using BepInEx;
using BepInEx.Configuration;

namespace BelsaNix;

// Space above the containers where building is not allowed, so what they hold
// stays visible and reachable instead of being covered over by base pieces.
internal static class NoBuildConfig
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> Height;
    internal static ConfigEntry<float> Inset;

    internal static void Bind(BaseUnityPlugin p)
    {
        // Read on every placement check, so a change applies at once.
        Enabled = p.Config.Bind("No-build space", "Keep space above free", true,
            "Nothing can be built in the space above a bulk bin or woodpile rack, so the pile on top stays visible and reachable. Pieces on the border (corner columns, beams along the edges) are still allowed.");
        Height = p.Config.Bind("No-build space", "Height", 1f,
            "Height of the free space above the top of the bin or rack, in metres.");
        // The border is taken off each side, so a 2 m rim with 0.3 leaves 1.4 m free.
        Inset = p.Config.Bind("No-build space", "Border width", 0.3f,
            "How far in from the outer edge the free space starts. Columns and beams standing on the edge fit in this border; a beam 0.4 m wide centred on the edge needs at least 0.2.");
    }
}
