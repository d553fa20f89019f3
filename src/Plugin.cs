/*
 * This is the mod's entry point. It binds the admin-only list of extra bulk bin items and rebuilds
 * the allowed set now and whenever that setting changes. It then binds the other config sections,
 * hooks the shelf pieces and applies the assembly's Harmony patches. Once started, it ticks the
 * bulk bin and wood rack fills together every two seconds, and it removes its patches when
 * destroyed.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;

namespace BelsaNix;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "DallaNo.BelsaNix";
    public const string PluginName = "Enigma's Shelf Life";
    public const string PluginVersion = "0.1.3";

    internal static ManualLogSource Log;
    internal static Plugin Instance;
    internal static ConfigEntry<string> ExtraItems;

    private Harmony _harmony;

    private void Awake()
    {
        Log = Logger;
        Instance = this;

        ExtraItems = Config.Bind("Bulk bin", "Extra items", "",
            new ConfigDescription(
                "Extra prefab names the bulk bin accepts on top of the built-in list, separated by commas. Exact prefab names only, no wildcards, case does not matter. Example: Wood,Coins. Synced from the server.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        ExtraItems.SettingChanged += (s, e) => BulkBinLock.RebuildAllowed();
        // This direct call covers the value loaded at startup, because the handler above runs only
        // on later changes.
        BulkBinLock.RebuildAllowed();

        FillConfig.Bind(this);
        WoodFillConfig.Bind(this);
        NoBuildConfig.Bind(this);
        CabinetConfig.Bind(this);
        ShelfPieces.Hook();

        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll();
        Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
    }

    private void Start()
    {
        // The first tick comes two seconds after Start and then repeats every two seconds. Both
        // fill kinds share this one timer.
        InvokeRepeating(nameof(FillTick), 2f, 2f);
    }

    private void FillTick()
    {
        EP_BulkBinFill.TickAll();
        EP_WoodRackFill.TickAll();
    }

    private void OnDestroy()
    {
        _harmony?.UnpatchSelf();
    }
}
