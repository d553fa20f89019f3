/*
 * Keeps two admin-only lists of prefab names as case-insensitive sets for quick lookups. Bind
 * registers the settings and fills the sets. Any later change to either setting reparses both
 * lists into new sets, which replace the old ones.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace BelsaNix;

// Which prefabs the cabinets take, and which they keep out.
internal static class CabinetConfig
{
    internal static ConfigEntry<string> Extra;
    internal static ConfigEntry<string> Blocked;

    /// <summary>
    /// Both sets start empty, so IsExtra and IsBlocked return false if called before Bind.
    /// </summary>
    static HashSet<string> _extra = new(StringComparer.OrdinalIgnoreCase);
    static HashSet<string> _blocked = new(StringComparer.OrdinalIgnoreCase);

    internal static void Bind(BaseUnityPlugin p)
    {
        Extra = p.Config.Bind("Cabinets", "Extra items", "",
            new ConfigDescription(
                "Extra prefab names the cabinets accept on top of what an item stand can show, separated by commas. Exact prefab names only, no wildcards, case does not matter. An item with no model that fits a stand is stored but not shown. Synced from the server.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        Blocked = p.Config.Bind("Cabinets", "Blocked items", "",
            new ConfigDescription(
                "Prefab names the cabinets never accept, separated by commas. Exact prefab names only, case does not matter. Wins over Extra items. Synced from the server.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        Extra.SettingChanged += (_, _) => Rebuild();
        Blocked.SettingChanged += (_, _) => Rebuild();
        Rebuild();
    }

    /// <summary>
    /// Both sets are rebuilt from scratch, so a name deleted from a setting stops matching at once.
    /// </summary>
    private static void Rebuild()
    {
        _extra = Parse(Extra.Value);
        _blocked = Parse(Blocked.Value);
    }

    private static HashSet<string> Parse(string text)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text)) return set;
        // Commas, semicolons and newlines all separate names. For example, "Wood, Stone;;\n" gives
        // {"Wood", "Stone"}. Pieces that are empty after trimming are dropped, and names that
        // differ only in case collapse into one entry.
        foreach (string s in text.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string t = s.Trim();
            if (t.Length > 0) set.Add(t);
        }
        return set;
    }

    internal static bool IsExtra(string prefabName) => _extra.Contains(prefabName);
    /// <summary>
    /// This lookup does not consult the Extra set, and IsExtra does not consult this one.
    /// </summary>
    internal static bool IsBlocked(string prefabName) => _blocked.Contains(prefabName);
}
