// Stand-in for the Jotunn library (Jotunn, .Utils, .Managers, .Entities, .Configs and the global
// ConfigurationManagerAttributes): the prefab, piece and icon managers the plug-in calls. No server, so
// nothing is synced and network compatibility is only declared.
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

/// <summary>
/// Imitates the Jotunn managers the plug-in calls. PrefabManager builds prefabs under an inactive
/// holder and reads the game's prefab registry. PieceManager finds a piece table by name, then
/// fills in a piece and registers it. RenderManager returns named blank sprites. Main clears the
/// prefab event's subscribers when it wakes, and VanillaPrefabsAvailable raises that event.
/// </summary>
public class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}

namespace Jotunn
{
    /// <summary>The library's own plug-in; loading it sets up its managers afresh.</summary>
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.26.0")]
    public class Main : BaseUnityPlugin
    {
        private void Awake()
        {
            Managers.PrefabManager.Instance.Init();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            FixReference = fixReference;
            Config = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public bool FixReference { get; }
        public PieceConfig Config { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();

        /// <summary>Raised once the game's prefab registry has woken.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private GameObject _holder;

        internal void Init() => OnVanillaPrefabsAvailable = null;

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A new prefab with a ZNetView, kept under an inactive holder so it never wakes.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addMesh = true)
        {
            if (_holder == null)
            {
                _holder = new GameObject("_JotunnPrefabs");
                _holder.SetActive(false);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(_holder.transform, false);
            prefab.AddComponent<ZNetView>();
            if (addMesh)
            {
                prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
                prefab.AddComponent<MeshRenderer>();
                prefab.AddComponent<BoxCollider>();
            }
            return prefab;
        }

        public GameObject GetPrefab(string name) => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();

        private readonly Dictionary<string, string> _tables = new() { ["Hammer"] = "_HammerPieceTable" };

        public PieceTable GetPieceTable(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(_tables.TryGetValue(name, out string n) ? n : name);
            return prefab != null ? prefab.GetComponent<PieceTable>() : null;
        }

        /// <summary>Applies the config to the piece, puts it in its table and registers its prefab with the game.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            // Jotunn keeps an added piece and puts it into its table later, once the game's tables
            // have loaded. This stub does it all at once, so the table must already be in
            // ZNetScene, and it returns false when the table or the Piece component is missing.
            PieceTable table = GetPieceTable(customPiece.Config.PieceTable);
            if (table == null || customPiece.Piece == null) return false;
            Piece piece = customPiece.Piece;
            piece.m_name = customPiece.Config.Name;
            piece.m_icon = customPiece.Config.Icon;
            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig r in customPiece.Config.Requirements)
            {
                GameObject item = PrefabManager.Instance.GetPrefab(r.Item);
                resources.Add(new Piece.Requirement { m_resItem = item != null ? item.GetComponent<ItemDrop>() : null, m_amount = r.Amount });
            }
            piece.m_resources = resources.ToArray();
            table.m_pieces.Add(customPiece.PiecePrefab);
            ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new();

        /// <summary>Nothing is drawn here, so every icon is a blank sprite.</summary>
        public Sprite Render(RenderRequest renderRequest) => new() { name = renderRequest.Target.name + "_icon" };

        public class RenderRequest
        {
            public RenderRequest(GameObject target) => Target = target;

            public GameObject Target { get; }
            public Quaternion Rotation { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
    }
}
