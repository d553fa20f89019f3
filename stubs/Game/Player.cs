// Stand-in for the game's player side: Humanoid and Player (messages, inventory, the placement ghost),
// the hover and use interfaces, the text input box, Localization, and the Game object's statistics.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Humanoid : MonoBehaviour
{
    private readonly Inventory m_inventory = new("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    // Equipping is not modelled further than the item's flag.
    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item != null) item.m_equipped = false;
    }

    public virtual void Message(MessageHud.MessageType type, string msg) { }
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NoBuildZone, PrivateZone, MoreSpace }

    public static Player m_localPlayer;

    public GameObject m_placeMarker;

    // Stand-in for the equipped hammer's pieces and for where the player aims.
    public PieceTable m_buildPieces;
    public Vector3 m_aimPoint;
    public int m_placeRotation;

    // Read by the plug-in's patches, which Harmony hands these fields.
    private GameObject m_placementGhost;
    private GameObject m_placementMarkerInstance;
#pragma warning disable CS0414
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
#pragma warning restore CS0414

    /// <summary>The last message shown in the middle of the screen.</summary>
    public string m_lastMessage;

    public override void Message(MessageHud.MessageType type, string msg)
    {
        m_lastMessage = Localization.instance.Localize(msg);
        Console.WriteLine("Message: " + m_lastMessage);
    }

    // Shows the selected piece as a ghost at the aimed point, with the stock marker under it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
        if (m_placementGhost != null && (selected == null || m_placementGhost.name != selected.gameObject.name))
        {
            DestroyImmediate(m_placementGhost);
            m_placementGhost = null;
        }
        if (selected == null)
        {
            if (m_placementMarkerInstance != null) m_placementMarkerInstance.SetActive(false);
            return;
        }
        if (m_placementGhost == null)
        {
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Instantiate(selected.gameObject);
            ZNetView.m_forceDisableInit = false;
            m_placementGhost.name = selected.gameObject.name;
        }
        Quaternion rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        m_placementGhost.transform.SetPositionAndRotation(m_aimPoint, rotation);
        m_placementStatus = PlacementStatus.Valid;
        m_placementGhost.GetComponent<Piece>().SetInvalidPlacementHeightlight(false);
        if (m_placementMarkerInstance == null) m_placementMarkerInstance = Instantiate(m_placeMarker);
        m_placementMarkerInstance.SetActive(true);
        m_placementMarkerInstance.transform.SetPositionAndRotation(m_aimPoint, rotation);
    }
}

public enum PlayerStatType { DoorsOpened, DoorsClosed }

public class Game : MonoBehaviour
{
    public static Game instance;

    private readonly Dictionary<PlayerStatType, float> m_stats = new();

    private void Awake() => instance = this;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) =>
        m_stats[stat] = (m_stats.TryGetValue(stat, out float v) ? v : 0f) + amount;
}

/// <summary>Turns the $tokens of the stand-in content into words and leaves other text as it is.</summary>
public class Localization
{
    public static Localization instance { get; } = new();

    private readonly Dictionary<string, string> m_words = new()
    {
        ["item_stone"] = "Stone", ["item_coal"] = "Coal", ["item_copperore"] = "Copper ore", ["item_wood"] = "Wood",
        ["item_finewood"] = "Fine wood", ["item_roundlog"] = "Core wood", ["item_sword_iron"] = "Iron sword",
        ["item_bow"] = "Crude bow", ["piece_chest_wood"] = "Chest", ["piece_itemstand"] = "Item stand",
        ["piece_itemstandh"] = "Item stand (horizontal)", ["piece_wooddoor"] = "Wood door", ["piece_sign"] = "Sign",
        ["piece_armorstand"] = "Armor stand", ["piece_container_open"] = "Open", ["piece_door_open"] = "Open",
        ["piece_door_close"] = "Close", ["piece_noaccess"] = "No access", ["piece_itemstand_attach"] = "Attach",
        ["piece_itemstand_take"] = "Take", ["piece_itemstand_cantattach"] = "Can't attach that",
        ["piece_itemstand_missingitem"] = "Missing item", ["piece_sign_input"] = "Name",
        ["hud_changeorientation"] = "Turn", ["ui_hold"] = "Hold",
    };

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

/// <summary>The text box the game opens for a sign or a name.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private TextReceiver m_queuedSign;
    private int m_charLimit;

    private void Awake() => instance = this;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
    }

    /// <summary>Stand-in for the player typing into the open box and pressing Enter.</summary>
    public void Enter(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        sign?.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}
