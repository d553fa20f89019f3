/*
 * Mirrors a vanilla item stand inside a custom piece, so one networked piece can host several
 * stands, each told apart by Index. In the default mode the stand keeps its item in the piece's
 * ZDO, under keys suffixed with its index. UseItem writes those keys, DropItem clears them, and
 * RefreshVisual polls them and rebuilds the shown model through SetVisualItem when they change.
 * Acceptance rules, prompts and effects come from the vanilla ItemStand set as Source. Once
 * ShowDriven is called, the piece sets the display itself, polling stops, and hover and
 * interaction pass to the piece's root components.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelsaNix
{
    public class EPItemStand : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// When true, a single press takes the item and the hover prompt drops the hold hint.
        /// Otherwise Interact takes the item only on a held press.
        /// </summary>
        public static bool TapToTake;

        public static readonly string[] LongTypes = new string[] { "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow" };

        // Slot assignment inside a custom piece: "column-row" of the item grid.
        public string Slot = "";

        public int Index;                 // this stand's slot number on the piece
        public List<string> RejectTypes;  // item types this kind of stand cannot show
        public ItemStand Source;          // the vanilla ItemStand this mirrors
        public Transform Attach;          // visual anchor (the stand's attach marker)
        public Transform DropPoint;       // where a taken item is dropped
        public bool Driven;               // the piece drives the display directly, not through the ZDO

        private string _currentItemName = "";  // display name of the shown item, for the hover text
        private readonly List<ItemStand.OrientationSettings> _orientationSettings = new List<ItemStand.OrientationSettings>();

        private ZNetView _nview;
        private GameObject _visual;
        /// <summary>
        /// Hash, variant and orientation of the model now shown. SetVisualItem compares against
        /// these to avoid rebuilding an unchanged display.
        /// </summary>
        private int _visualHash, _visualVariant, _visualOrientation;
        /// <summary>
        /// Counts completed polls. The attach effect plays only when this is above zero, so an item
        /// already on the stand when it loads appears without the effect.
        /// </summary>
        private int _updateCount;

        /// <summary>
        /// Index the four cached ZDO keys were built for. The initial -1 makes the first Keys call
        /// compute them.
        /// </summary>
        private int _keysFor = -1;
        private int _kItem, _kVariant, _kQuality, _kOrientation;

        private void Start()
        {
            // Polls the ZDO every half second, starting shortly after spawn, so changes written by
            // other clients appear without any explicit message.
            InvokeRepeating(nameof(RefreshVisual), 0.2f, 0.5f);

            WearNTear wnt = GetComponentInParent<WearNTear>();
            // Hooks the piece's destruction so the held item is dropped rather than lost.
            if (wnt != null)
                wnt.m_onDestroyed += OnModelDestroyed;
        }

        private void OnModelDestroyed()
        {
            ZNetView nview = View();
            // Only the ZDO owner drops, so a destroyed piece spawns the item once rather than once
            // per client.
            if (nview != null && nview.IsValid() && nview.IsOwner())
                DropItem();
        }

        private ZNetView View()
        {
            if (_nview == null)
                _nview = GetComponentInParent<ZNetView>();
            return _nview;
        }

        private bool Valid()
        {
            ZNetView nview = View();
            return nview != null && nview.IsValid();
        }

        private void Keys()
        {
            // Rebuilds the key hashes only when Index has changed, giving each stand number its
            // own set of keys on the shared ZDO.
            if (_keysFor == Index)
                return;
            _keysFor = Index;
            _kItem = ("EP_stand_item_" + Index).GetStableHashCode();
            _kVariant = ("EP_stand_variant_" + Index).GetStableHashCode();
            _kQuality = ("EP_stand_quality_" + Index).GetStableHashCode();
            _kOrientation = ("EP_stand_type_" + Index).GetStableHashCode();
        }

        /// The zero hash is the empty marker everywhere, so 0 cannot spell a real item.
        public bool HaveAttachment()
        {
            if (!Valid())
                return false;
            Keys();
            return View().GetZDO().GetInt(_kItem, 0) != 0;
        }

        public bool TryGetCell(out int column, out int row)
        {
            column = 0;
            row = 0;
            if (string.IsNullOrEmpty(Slot))
                return false;
            string[] parts = Slot.Split('-');
            // For example, "2-3" gives column 2, row 3, while "0-1", "2" and "2-3-4" return false.
            // On false the outputs may still hold a partly parsed value, such as column 3 for
            // "3-0", so use them only when the method returns true.
            return parts.Length == 2
                   && int.TryParse(parts[0], out column)
                   && int.TryParse(parts[1], out row)
                   && column > 0
                   && row > 0;
        }

        /// Every stand marker in a model spawn, keyed by its slot. A slot shared by two
        /// markers keeps its first.
        public static Dictionary<string, EPItemStand> FindSlots(GameObject model)
        {
            Dictionary<string, EPItemStand> slots = new Dictionary<string, EPItemStand>();
            // Inactive children are included, so stands on disabled parts of the model are still
            // found.
            foreach (EPItemStand stand in model.GetComponentsInChildren<EPItemStand>(true))
            {
                if (string.IsNullOrEmpty(stand.Slot) || slots.ContainsKey(stand.Slot))
                    continue;
                slots.Add(stand.Slot, stand);
            }
            return slots;
        }

        // --- mirror ---------------------------------------------------------------

        private void RefreshVisual()
        {
            if (Driven)
            {
                // Once driven, the ZDO no longer decides the display, so the repeating poll
                // started in Start is cancelled.
                CancelInvoke(nameof(RefreshVisual));
                return;
            }
            if (!Valid())
                return;
            Keys();
            ZDO zdo = View().GetZDO();
            // Missing keys read as an empty stand, with quality 1 used for scaling when a model is
            // built.
            SetVisualItem(zdo.GetInt(_kItem, 0), zdo.GetInt(_kVariant, 0),
                zdo.GetInt(_kQuality, 1), zdo.GetInt(_kOrientation, 0));
            _updateCount++;
        }

        /// Drives the display straight off the item, without writing it into the ZDO.
        public void ShowDriven(ItemDrop.ItemData item)
        {
            Driven = true;
            if (item == null || item.m_dropPrefab == null)
                SetVisualItem(0, 0, 1, 0);
            else
                SetVisualItem(item.m_dropPrefab.name.GetStableHashCode(), item.m_variant, item.m_quality, 0);
        }

        /// Whether this stand accepts the item.
        public bool CanShow(ItemDrop.ItemData item)
        {
            return CanAttach(item);
        }

        private Interactable RootInteractable()
        {
            ZNetView nview = View();
            if (nview == null)
                return null;
            // Returns the first Interactable on the object that holds the ZNetView. Driven stands
            // forward their input there.
            foreach (Interactable interactable in nview.GetComponents<Interactable>())
                return interactable;
            return null;
        }

        private Hoverable RootHoverable()
        {
            ZNetView nview = View();
            if (nview == null)
                return null;
            foreach (Hoverable hoverable in nview.GetComponents<Hoverable>())
                return hoverable;
            return null;
        }

        private void SetVisualItem(int hash, int variant, int quality, int orientation)
        {
            // Returns early when nothing shown has changed, so the half-second poll does not
            // recreate the model.
            if (_visualHash == hash && _visualVariant == variant && _visualOrientation == orientation)
                return;

            if (_visual != null)
                Object.Destroy(_visual);
            _visual = null;
            _visualHash = hash;
            _visualVariant = variant;
            _visualOrientation = orientation;
            // The old model and name are cleared before any lookup, so a hash of 0 or a failed
            // lookup leaves the stand showing nothing.
            _currentItemName = "";

            if (hash == 0)
                return;

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (prefab == null)
            {
                ZLog.LogWarning("EP item stand: missing item prefab " + hash);
                return;
            }

            // Items without an attach prefab cannot be displayed, so the stand stays empty and
            // only a warning is logged.
            GameObject attachPrefab = ItemStand.GetAttachPrefab(prefab);
            if (attachPrefab == null)
            {
                ZLog.LogWarning("EP item stand: failed to get attach prefab for item " + hash);
                return;
            }

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
                return;

            _currentItemName = itemDrop.m_itemData.m_shared.m_name;

            LoadOrientationSettings(itemDrop.m_itemData);

            Transform parent = Attach != null ? Attach : transform;
            GameObject source = ItemStand.GetAttachGameObject(attachPrefab);
            _visual = Object.Instantiate(source, parent.position, parent.rotation, parent);

            Transform visualTransform = _visual.transform;
            visualTransform.localPosition = attachPrefab.transform.localPosition;
            visualTransform.localRotation = attachPrefab.transform.localRotation;
            // Combines the attach prefab's own scale with the item's quality-dependent scale.
            visualTransform.localScale = Vector3.Scale(attachPrefab.transform.localScale, itemDrop.m_itemData.GetScale(quality));

            // LoadOrientationSettings always leaves at least one entry, and the index is capped at
            // the last one. With three settings, an orientation of 5 uses entry 2.
            ItemStand.OrientationSettings orientationSetting = _orientationSettings[Mathf.Min(_orientationSettings.Count - 1, orientation)];
            visualTransform.localPosition += orientationSetting.m_position;
            visualTransform.localRotation *= Quaternion.Euler(orientationSetting.m_rotation);
            visualTransform.localScale = Vector3.Scale(visualTransform.localScale, orientationSetting.m_scale);

            foreach (ParticleIntensityScaler scaler in _visual.GetComponentsInChildren<ParticleIntensityScaler>(true))
                scaler.SetQuality(quality);

            // Skipped before the first poll, so an existing item loads silently. A stand that
            // became driven before ever polling never plays this effect.
            if (_updateCount > 0 && Source != null && Source.m_effects != null)
                Source.m_effects.Create(parent.position, Quaternion.identity);

            SetupVariant(variant);
        }

        private void LoadOrientationSettings(ItemDrop.ItemData item)
        {
            _orientationSettings.Clear();
            if (item != null && item.m_shared != null && item.m_shared.m_itemStandOffsets != null && Source != null)
            {
                foreach (ItemStand.OrientationSettings setting in item.m_shared.m_itemStandOffsets)
                {
                    // Keeps only offsets whose orientation flags share at least one bit with the
                    // source stand's orientation type.
                    if ((Source.m_orientationType & setting.m_orientations) == 0)
                        continue;
                    _orientationSettings.Add(setting);
                }
            }
            // An empty list gets one default setting, so the index in SetVisualItem always has an
            // entry to read.
            if (_orientationSettings.Count == 0)
                _orientationSettings.Insert(0, new ItemStand.OrientationSettings());
        }

        private void SetupVariant(int variant)
        {
            // Duck-typed through the IEquipmentVisual interface, so no hard reference is needed:
            // the first such component on the visual gets the variant.
            Component[] components = _visual.GetComponents<Component>();
            foreach (Component component in components)
            {
                // Matches the interface by its name through reflection, then looks for an instance
                // Setup(int) method, public or not.
                if (component == null || component.GetType().GetInterface("IEquipmentVisual") == null)
                    continue;
                System.Reflection.MethodInfo setup = component.GetType().GetMethod(
                    "Setup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null, new[] { typeof(int) }, null);
                // Only the first component with the interface is considered. If it has no such
                // method, the variant is not applied.
                if (setup == null)
                    break;
                setup.Invoke(component, new object[] { variant });
                break;
            }
        }

        // --- rules ----------------------------------------------------------------

        private bool CanAttach(ItemDrop.ItemData item)
        {
            // Checks run in this order: missing source or item, no displayable attach part, then
            // item types this kind of stand rejects by name.
            if (Source == null || item == null)
                return false;
            if (ItemStand.GetAttachPrefab(item.m_dropPrefab) == null)
                return false;
            if (RejectTypes != null && RejectTypes.Contains(item.m_shared.m_itemType.ToString()))
                return false;

            // A name in the unsupported list always refuses. After that, the item needs a
            // supported-name match, or an empty supported list, and a supported type.
            if (IsUnsupported(item))
                return false;
            if (!IsSupported(item))
                return false;
            // Last, the item's type must be among the vanilla stand's supported types.
            return Source.m_supportedTypes.Contains(item.m_shared.m_itemType);
        }

        private bool IsUnsupported(ItemDrop.ItemData item)
        {
            foreach (ItemDrop unsupported in Source.m_unsupportedItems)
            {
                // Items are matched by their shared display name, not by prefab.
                if (unsupported.m_itemData.m_shared.m_name == item.m_shared.m_name)
                    return true;
            }
            return false;
        }

        private bool IsSupported(ItemDrop.ItemData item)
        {
            // An empty supported list accepts any name; otherwise the name must match an entry.
            if (Source.m_supportedItems.Count == 0)
                return true;
            foreach (ItemDrop supported in Source.m_supportedItems)
            {
                if (supported.m_itemData.m_shared.m_name == item.m_shared.m_name)
                    return true;
            }
            return false;
        }

        // --- Hoverable + Interactable ---------------------------------------------

        public string GetHoverText()
        {
            // A driven stand shows the piece's own hover text instead of its own.
            if (Driven)
            {
                Hoverable root = RootHoverable();
                return root == null ? "" : root.GetHoverText();
            }
            if (Player.m_localPlayer == null || Source == null)
                return "";
            // Without ward access, only the stand's name and a no-access line are shown.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
                return Localization.instance.Localize(Source.m_name + "\n$piece_noaccess");

            if (HaveAttachment())
            {
                if (!Source.m_canBeRemoved)
                    return "";
                // Adds the hold hint unless TapToTake is set, matching the rule in Interact.
                string text = (TapToTake ? "" : "$ui_hold ");
                string line;
                if (ZInput.IsGamepadActive())
                    line = Source.m_name + " ( " + _currentItemName + " )\n<b>" + text + "$KEY_Use</b> $piece_itemstand_take";
                else
                    line = Source.m_name + " ( " + _currentItemName + " )\n[<color=yellow><b>" + text + "$KEY_Use</b></color>] $piece_itemstand_take";
                // The orientation prompt appears only when a model is shown and the item allows
                // more than one orientation here.
                if (_visual != null && _orientationSettings.Count > 1)
                {
                    if (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive())
                        line += "\n[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>] $hud_changeorientation";
                    else
                        line += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_changeorientation";
                }
                return Localization.instance.Localize(line);
            }

            // When the stand auto-attaches its single supported item, the prompt uses the plain
            // Use key, as Interact does. Otherwise the item is offered from the hotbar through
            // UseItem.
            if (Source.m_autoAttach && Source.m_supportedItems.Count == 1)
                return Localization.instance.Localize(Source.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_attach");
            return Localization.instance.Localize(Source.m_name + "\n[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_itemstand_attach");
        }

        public string GetHoverName()
        {
            if (Driven)
            {
                Hoverable root = RootHoverable();
                return root == null ? "" : root.GetHoverName();
            }
            return Source != null ? Localization.instance.Localize(Source.m_name) : "";
        }

        public float GetHoverOffset()
        {
            return Source != null ? Source.m_hoverOffset : 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (Driven)
            {
                Interactable root = RootInteractable();
                return root != null && root.Interact(user, hold, alt);
            }
            if (Source == null || !Valid())
                return false;
            // A refused access check still returns true, so the press counts as handled.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
                return true;

            if (!HaveAttachment())
            {
                if (Source.m_autoAttach && Source.m_supportedItems.Count == 1)
                {
                    // Looks the single supported item up in the user's inventory by its name.
                    ItemDrop.ItemData auto = user.GetInventory().GetItem(Source.m_supportedItems[0].m_itemData.m_shared.m_name, -1, false);
                    if (auto != null)
                    {
                        UseItem(user, auto);
                        return true;
                    }
                    user.Message(MessageHud.MessageType.Center, "$piece_itemstand_missingitem");
                }
                return false;
            }

            if (alt)
            {
                if (_visual != null && _orientationSettings.Count > 1)
                {
                    // Cycles through the allowed orientations. With three settings and orientation
                    // 2, the next one is 0.
                    int next = _visualOrientation + 1 == _orientationSettings.Count ? 0 : _visualOrientation + 1;
                    Keys();
                    // Ownership is claimed before writing the ZDO. The direct refresh then shows
                    // the new orientation at once instead of waiting for the next poll.
                    View().ClaimOwnership();
                    View().GetZDO().Set(_kOrientation, next);
                    RefreshVisual();
                }
                return true;
            }

            // Taking needs a held press unless TapToTake is on, and a stand whose source forbids
            // removal never gives the item back here.
            if (Source.m_canBeRemoved && (hold || TapToTake))
            {
                DropItem();
                return true;
            }
            return false;
        }

        // --- attach / detach ------------------------------------------------------

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (Driven)
            {
                Interactable root = RootInteractable();
                return root != null && root.UseItem(user, item);
            }
            if (Source == null || !Valid())
                return false;
            // An occupied stand refuses a second item and returns false.
            if (HaveAttachment())
                return false;
            if (!CanAttach(item))
            {
                user.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
                // Returns true after the refusal message so the use counts as handled.
                return true;
            }

            Player player = user as Player;
            // The item must still be in the player's inventory, and a user that is not a Player
            // cannot attach anything.
            if (player == null || !player.GetInventory().ContainsItem(item))
                return false;

            Keys();
            View().ClaimOwnership();
            ZDO zdo = View().GetZDO();

            // A single-count clone is stored, so a stack gives up only one item.
            ItemDrop.ItemData single = item.Clone();
            single.m_stack = 1;

            zdo.Set(_kItem, item.m_dropPrefab.name.GetStableHashCode());
            zdo.Set(_kVariant, single.m_variant);
            zdo.Set(_kQuality, single.m_quality);
            zdo.Set(_kOrientation, 0);
            // The full item data is kept under this stand's index.
            ItemDrop.SaveToZDO(single, zdo, Index);

            // The item is unequipped first, then one unit is removed from its stack. The refresh
            // shows the model at once.
            player.UnequipItem(item);
            player.GetInventory().RemoveOneItem(item);
            RefreshVisual();
            return true;
        }

        private void DropItem()
        {
            if (!HaveAttachment())
                return;

            Keys();
            View().ClaimOwnership();
            ZDO zdo = View().GetZDO();

            // The stored hash is resolved back to an item prefab through ObjectDB.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(zdo.GetInt(_kItem, 0)) : null;
            if (prefab != null)
            {
                // Items with an attach object drop offset by their attach transform.
                Vector3 dropOffset = Vector3.zero;
                Quaternion dropRotation = Quaternion.identity;
                Transform dropAttach = prefab.transform.Find("attach");
                // The attach offset and rotation apply only when the prefab has both an attachobj
                // and an attach child.
                if (prefab.transform.Find("attachobj") != null && dropAttach != null)
                {
                    dropRotation = dropAttach.localRotation;
                    dropOffset = dropAttach.localPosition;
                }

                Transform drop = DropPoint != null ? DropPoint : transform;
                GameObject spawned = Object.Instantiate(prefab, drop.position + dropOffset, drop.rotation * dropRotation);
                ItemDrop itemDrop = spawned.GetComponent<ItemDrop>();
                if (itemDrop != null)
                {
                    // Restores the full item data saved by UseItem under this index, replacing the
                    // prefab's defaults.
                    ItemDrop.LoadFromZDO(itemDrop.m_itemData, zdo, Index);

                    // Write the loaded data onto the dropped instance's own ZDO right away.
                    ZNetView dropNView = spawned.GetComponent<ZNetView>();
                    if (dropNView != null && dropNView.IsValid())
                        ItemDrop.SaveToZDO(itemDrop.m_itemData, dropNView.GetZDO());

                    // Applies the restored quality to the spawned item.
                    itemDrop.SetQuality(itemDrop.m_itemData.m_quality);
                }
                Rigidbody body = spawned.GetComponent<Rigidbody>();
                // Gives the dropped item an upward push of 4 units per second so it lifts off the
                // stand.
                if (body != null)
                    body.linearVelocity = Vector3.up * 4f;

                if (Source != null && Source.m_effects != null)
                    Source.m_effects.Create(drop.position, Quaternion.identity);
            }

            // Only the item and orientation keys are cleared. Variant, quality and the saved item data
            // stay behind but are ignored while the item hash is 0.
            zdo.Set(_kItem, 0);
            zdo.Set(_kOrientation, 0);
            // With the hash now 0, the refresh removes the model. The keys are cleared even when
            // no prefab was found, so the stand always ends up empty.
            RefreshVisual();
        }
    }
}
