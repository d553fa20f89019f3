/*
 * Presents all the doors of one model as a single hoverable and interactable object. The EPDoor
 * components in its children are collected on first use and cached. Hover text, hover name and
 * interaction go to any other Hoverable or Interactable on the same object first, and fall back to
 * the doors' shared prompt. A toggle closes the doors when any is open, or otherwise opens each
 * one in its own swing direction through that door's RPC. The first door found sets the name,
 * guard-stone check and text inversion for the whole model.
 */
using UnityEngine;

namespace BelsaNix;

// The player half of a model's doors (workbench, cupboard, forge truck): one hover prompt, one
// interaction turning EVERY door of the model, each driven by its EPDoor.
public class EPModelDoors : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView _nview;
    private EPDoor[] _doors;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    private EPDoor[] Doors()
    {
        // The array includes inactive children and is filled only once, so a door added later is
        // never picked up.
        if (_doors == null)
            _doors = GetComponentsInChildren<EPDoor>(true);
        return _doors;
    }

    private bool AnyOpen()
    {
        foreach (EPDoor door in Doors())
            if (door.Valid() && door.GetState() != 0)
                return true;
        return false;
    }

    public string GetHoverText()
    {
        if (_nview == null || !_nview.IsValid())
            return "";
        // Another hoverable on the same object takes precedence.
        foreach (Hoverable h in GetComponents<Hoverable>())
            if (!ReferenceEquals(h, this))
            {
                string text = h.GetHoverText();
                if (!string.IsNullOrEmpty(text))
                    return text;
            }

        EPDoor[] doors = Doors();
        // The first door speaks for the model; if it is missing or its view is invalid, no prompt
        // is shown at all.
        if (doors.Length == 0 || !doors[0].Valid())
            return "";
        EPDoor first = doors[0];
        if (first.CheckGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false))
            return Localization.instance.Localize(first.DoorName + "\n$piece_noaccess");
        // Worked case: with no door open and InvertedOpenClosedText false, both sides are false,
        // so the prompt offers to open; setting the inversion flag swaps the two labels.
        string action = AnyOpen() == first.InvertedOpenClosedText ? "$piece_door_open" : "$piece_door_close";
        return Localization.instance.Localize(first.DoorName + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
    }

    public string GetHoverName()
    {
        foreach (Hoverable h in GetComponents<Hoverable>())
            if (!ReferenceEquals(h, this))
            {
                string name = h.GetHoverName();
                if (!string.IsNullOrEmpty(name))
                    return name;
            }
        EPDoor[] doors = Doors();
        return doors.Length > 0 ? doors[0].DoorName : "";
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        bool handled = false;
        // The other interactables on the object get the interaction first.
        foreach (Interactable i in GetComponents<Interactable>())
            if (!ReferenceEquals(i, this))
                handled |= i.Interact(user, hold, alt);
        // The other interactables are always called first. On a hold only their result counts.
        // Otherwise ToggleDoors still runs, and the press is handled if either side handled it.
        return hold ? handled : ToggleDoors(user) || handled;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        bool handled = false;
        foreach (Interactable i in GetComponents<Interactable>())
            if (!ReferenceEquals(i, this))
                handled |= i.UseItem(user, item);
        return handled;
    }

    // Closes every open door that may be closed.
    public void CloseAll()
    {
        if (_nview == null || !_nview.IsValid())
            return;
        // Doors flagged CanNotBeClosed are skipped, so they stay open after this call.
        foreach (EPDoor door in Doors())
            if (door.Valid() && door.GetState() != 0 && !door.CanNotBeClosed)
                door.RequestState(0);
    }

    // All doors of the model turn together, and only once every door is idle.
    private bool ToggleDoors(Humanoid user)
    {
        if (_nview == null || !_nview.IsValid())
            return false;
        EPDoor[] doors = Doors();
        if (doors.Length == 0)
            return false;
        // A single door that is invalid or still animating blocks the whole toggle, which keeps
        // all the doors in step.
        foreach (EPDoor door in doors)
            if (!door.Valid() || !door.IsIdle())
                return false;
        // Without access the press counts as handled so nothing else reacts, but no door moves.
        if (doors[0].CheckGuardStone && !PrivateArea.CheckAccess(transform.position))
            return true;

        // This is read once before the loop. With a mix of open and closed doors, every door that
        // may close is closed, and none is opened.
        bool open = AnyOpen();
        foreach (EPDoor door in doors)
        {
            if (open)
            {
                if (door.GetState() != 0 && !door.CanNotBeClosed)
                    door.RequestState(0);
            }
            else
            {
                // Each door gets its own direction from where the user stands. OpensForward
                // ignores it when SwingToModelFront is set.
                Vector3 fromDoor = (user.transform.position - door.transform.position).normalized;
                door.RequestState(door.OpensForward(fromDoor) ? 1 : -1);
            }
        }
        // One stat is counted per toggle, not per door.
        Game.instance.IncrementPlayerStat(open ? PlayerStatType.DoorsClosed : PlayerStatType.DoorsOpened);
        return true;
    }
}
