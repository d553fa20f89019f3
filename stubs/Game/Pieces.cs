// Stand-in for the game's building pieces and furniture: Piece, PieceTable, WearNTear, Container,
// Door, Sign, ItemStand, ArmorStand, PrivateArea (wards), effects, and the furniture components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>Sound and particles are not modelled, so an effect list plays nothing.</summary>
[Serializable]
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f) => new GameObject[0];
}

public class ParticleIntensityScaler : MonoBehaviour
{
    public int m_quality = 1;

    public void SetQuality(int quality) => m_quality = quality;
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_noClipping;
    public bool m_allowRotatedOverlap;
    public EffectList m_placeEffect = new();

    // The red tint of a ghost that cannot be placed.
    public bool m_invalidPlacementHighlight;

    /// <summary>
    /// Only the flag changes here; the game also recolours the ghost's renderers.
    /// </summary>
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHighlight = enabled;
}

/// <summary>A tool's list of buildable pieces, one of them selected.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public int m_selected;

    public Piece GetSelectedPiece() =>
        m_selected >= 0 && m_selected < m_pieces.Count ? m_pieces[m_selected].GetComponent<Piece>() : null;
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble }

    public Action m_onDestroyed;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public float m_health = 100f;
    public bool m_autoCreateFragments = true;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public bool m_burnable = true;
    public bool m_snowDamageImmune;
    public bool m_ashDamageImmune;
    public bool m_ashDamageResist;
    public int m_minToolTier;
    public float m_hitNoise;
    public float m_destroyNoise;
    public bool m_triggerPrivateArea;
    public HitData.DamageModifiers m_damages;
    public EffectList m_hitEffect = new();
    public EffectList m_switchEffect = new();
    public EffectList m_destroyedEffect = new();

    /// <summary>The hammer's remove: the piece's destroy callback runs, then the piece goes.</summary>
    public void Remove()
    {
        // Destroys at once through Unity, without the network call or the dropped resources of the
        // game's remove.
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

/// <summary>A storage piece: its inventory is saved into the ZDO on every change and loaded on wake.</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int ItemsKey = "items".GetStableHashCode();

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A ghost has no ZDO and so no inventory.
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        m_loading = true;
        m_inventory.Load(m_nview.GetZDO().GetString(ItemsKey, ""));
        m_loading = false;
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse) => m_inUse = inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    public string GetHoverName() => m_name;

    /// <summary>Opens the container: it is in use until the player closes it again.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // No inventory panel opens and use by another player is not checked here; the game opens
        // its panel and refuses a container already in use.
        if (hold || m_inventory == null) return false;
        if (!PrivateArea.CheckAccess(transform.position)) return true;
        SetInUse(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void OnContainerChanged()
    {
        if (!m_loading) Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save() => m_nview.GetZDO().Set(ItemsKey, m_inventory.Save());
}

public class Door : MonoBehaviour
{
    public string m_name = "door";
    public bool m_canNotBeClosed;
    public bool m_invertedOpenClosedText;
    public bool m_checkGuardStone = true;
    public float m_hoverOffset;
    public EffectList m_openEffects = new();
    public EffectList m_closeEffects = new();
    public GameObject m_openEnable;
}

public class Sign : MonoBehaviour
{
    public TextMeshProUGUI m_textWidget;
}

public class ItemStand : MonoBehaviour
{
    [Flags]
    public enum Orientation { Vertical = 1, Horizontal = 2, Standing = 4 }

    [Serializable]
    public class OrientationSettings
    {
        public Orientation m_orientations = Orientation.Vertical | Orientation.Horizontal | Orientation.Standing;
        public Vector3 m_position;
        public Vector3 m_rotation;
        public Vector3 m_scale = Vector3.one;
    }

    public string m_name = "";
    public bool m_canBeRemoved = true;
    public bool m_autoAttach;
    public float m_hoverOffset;
    public Orientation m_orientationType = Orientation.Vertical;
    public List<ItemDrop> m_supportedItems = new();
    public List<ItemDrop> m_unsupportedItems = new();
    public List<ItemDrop.ItemType> m_supportedTypes = new();
    public EffectList m_effects = new();
    public Transform m_dropSpawnPoint;

    // The part of an item that is shown on a stand: its "attach" child.
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item != null ? item.transform.Find("attach") : null;
        return attach != null ? attach.gameObject : null;
    }

    public static GameObject GetAttachGameObject(GameObject prefab) => prefab;
}

public class VisEquipment : MonoBehaviour
{
    public ZNetView m_nViewOverride;
}

/// <summary>Holds gear in its slots (kept in the ZDO) and drops it when destroyed.</summary>
public class ArmorStand : MonoBehaviour
{
    private const int Slots = 4;

    public ZNetView m_netViewOverride;
    public int m_startPose;

    private ZNetView m_nview;

    private static int SlotKey(int slot) => (slot + "_item").GetStableHashCode();

    private void Awake()
    {
        m_nview = m_netViewOverride != null ? m_netViewOverride : GetComponent<ZNetView>();
        WearNTear wnt = GetComponent<WearNTear>();
        if (wnt != null) wnt.m_onDestroyed += OnDestroyed;
    }

    /// <summary>Puts one of the item in the first free slot.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        for (int slot = 0; slot < Slots; slot++)
        {
            if (m_nview.GetZDO().GetString(SlotKey(slot), "") != "") continue;
            m_nview.GetZDO().Set(SlotKey(slot), item.m_dropPrefab.name);
            user.GetInventory().RemoveOneItem(item);
            return true;
        }
        return false;
    }

    private void OnDestroyed()
    {
        for (int slot = 0; slot < Slots; slot++)
        {
            string item = m_nview.GetZDO().GetString(SlotKey(slot), "");
            if (item == "") continue;
            m_nview.GetZDO().Set(SlotKey(slot), "");
            Instantiate(ObjectDB.instance.GetItemPrefab(item), transform.position + Vector3.up, Quaternion.identity);
        }
    }
}

/// <summary>A ward: nobody has access inside its radius.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new();

    public float m_radius = 32f;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>
    /// Flash and wardCheck are ignored, and every ward blocks; the game lets the ward's owner and
    /// permitted players in and counts only enabled wards.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(a => Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
}

public class CraftingStation : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class Bed : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
