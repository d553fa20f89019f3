using TMPro;
using UnityEngine;

namespace BelsaNix;

// The player half of a named piece: drives a TMPro widget and wraps the piece's interactables.
// A piece that already names itself (signmarker) keeps its own name and its own interaction.
public class EPNameplate : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    /// <summary>
    /// A stable hash gives the same ZDO key on every client.
    /// </summary>
    private static readonly int TextKey = "EP_nameplate_text".GetStableHashCode();

    public TextMeshProUGUI Widget;
    public int CharacterLimit = 50;

    private ZNetView _nview;
    private string _shown;

    private void Awake()
    {
        _nview = GetComponentInParent<ZNetView>();
    }

    private void Start()
    {
        UpdateText();
        // Re-read every second so a rename made on another client shows up here.
        InvokeRepeating(nameof(UpdateText), 0.5f, 1f);
    }

    private bool Valid()
    {
        return _nview != null && _nview.IsValid();
    }

    // A piece that names itself (signmarker) routes plate interaction through itself and
    // keeps the name it provides instead of our own renaming.
    private string AutoText()
    {
        IEPNameplateText auto = GetComponentInParent<IEPNameplateText>();
        if (auto == null)
            return null;
        string text = auto.GetNameplateText();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    // Piece name in the user language, what a blank plate falls back on.
    private string DefaultText()
    {
        Piece piece = GetComponentInParent<Piece>();
        return piece != null ? Localization.instance.Localize(piece.m_name) : "";
    }

    private void UpdateText()
    {
        if (Widget == null)
            return;
        string text = GetText();
        // The widget is written only when the text changes.
        if (text == _shown)
            return;
        Widget.text = text;
        _shown = text;
    }

    // The piece this plate belongs to, usually the parent gameobject.
    private Interactable ParentInteractable()
    {
        // The search starts at the parent so this plate's own Interactable is skipped and does not
        // call back into itself.
        return transform.parent != null ? transform.parent.GetComponentInParent<Interactable>() : null;
    }

    private Hoverable ParentHoverable()
    {
        return transform.parent != null ? transform.parent.GetComponentInParent<Hoverable>() : null;
    }

    public string GetText()
    {
        string auto = AutoText();
        if (auto != null)
            return auto;
        if (Valid())
        {
            string text = _nview.GetZDO().GetString(TextKey, "");
            // An empty stored name counts as blank, so clearing a name brings back the piece's own
            // name.
            if (text.Length > 0)
                return text;
        }
        return DefaultText();
    }

    public void SetText(string text)
    {
        if (!Valid())
            return;
        // Ownership is claimed before the ZDO write; null is stored as empty, which shows the
        // default name.
        _nview.ClaimOwnership();
        _nview.GetZDO().Set(TextKey, text ?? "");
        UpdateText();
    }

    public string GetHoverText()
    {
        // Quoted whether or not the user may rename.
        string text = "\"" + GetText() + "\"";
        if (AutoText() != null)
        {
            Hoverable parent = ParentHoverable();
            return parent != null ? parent.GetHoverText() : text;
        }
        // Without guard-stone access only the name shows, with no rename prompt.
        if (!PrivateArea.CheckAccess(transform.position, 0f, false))
            return text;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] Rename");
    }

    public string GetHoverName()
    {
        if (AutoText() != null)
        {
            Hoverable parent = ParentHoverable();
            if (parent != null)
                return parent.GetHoverName();
        }
        return GetText();
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (AutoText() != null)
        {
            Interactable parent = ParentInteractable();
            return parent != null && parent.Interact(user, hold, alt);
        }
        // Holding the key does nothing on a plain plate.
        if (hold)
            return false;
        if (!PrivateArea.CheckAccess(transform.position))
            return true; // no access: the key is consumed without renaming
        if (!Valid() || TextInput.instance == null)
            return false;
        // CharacterLimit caps the length of the entered name.
        TextInput.instance.RequestText(this, "$piece_sign_input", CharacterLimit);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (AutoText() != null)
        {
            Interactable parent = ParentInteractable();
            return parent != null && parent.UseItem(user, item);
        }
        return false;
    }
}
