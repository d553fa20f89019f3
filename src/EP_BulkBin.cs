/*
 * Limits certain containers to a fixed set of materials by patching the game's Container and
 * Inventory methods with Harmony. When a container wakes, its inventory is mapped to the bin or
 * cabinet component above it. Every add or can-add call on an inventory then asks Refuse, which
 * looks the inventory up in those maps. A bin is judged by an allowed-name list plus a
 * one-kind-at-a-time rule, and a cabinet by its own rules. On save, a bin writes its material's
 * name into its networked ZDO, so an empty bin can still show that material on its nameplate and a
 * rack's hover text. FillConfig binds the fill-display settings and bumps a version and raises an
 * event whenever any of them changes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelsaNix
{
    // A store that takes one kind of material at a time: a bulk bin, or a woodpile rack when
    // WoodRack is set.
    public class EP_BulkBin : MonoBehaviour, IEPNameplateText
    {
        public const string PrefabName = "EP_Bulk_Storage_Bin";
        /// <summary>
        /// ZDO key holding the item's shared name token. ContainerSave writes it and
        /// RememberedMaterial reads it.
        /// </summary>
        public const string MaterialKey = "EP_binMaterial";
        public const string DefaultSign = "Bulk Bin";

        // The sign shows the remembered material, or the default name when there is none.
        public string GetNameplateText()
        {
            string saved = RememberedMaterial();
            // The stored value is an item's m_shared.m_name token, so it is passed through
            // Localization before it reaches the sign.
            return !string.IsNullOrEmpty(saved) ? Localization.instance.Localize(saved) : DefaultSign;
        }

        // Set on the woodpile rack's prefab: it takes wood only, and its hover text names the contents.
        public bool WoodRack;

        /// <summary>
        /// Cache for View. It is filled on first use from this object or any parent.
        /// </summary>
        private ZNetView _nview;

        internal ZNetView View
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed component as null, so a
                // lost view is looked up again instead of returning a dead reference.
                if (_nview == null)
                {
                    _nview = GetComponentInParent<ZNetView>();
                }

                return _nview;
            }
        }

        // Whatever this bin settled on, from its own persisted memory. An empty bin keeps the last
        // material here. Empty when it never had anything or the view is not available.
        internal string RememberedMaterial()
        {
            // Returns empty when the view is missing or invalid.
            ZNetView view = View;
            if (view == null || !view.IsValid())
            {
                return "";
            }

            // Reads only the networked ZDO, so the value is whatever the owner last wrote in
            // ContainerSave. It lasts beyond the bin's current contents.
            return view.GetZDO().GetString(MaterialKey, "");
        }
    }

    internal static class BulkBinLock
    {
        /// <summary>
        /// Set by the first registration. Until then every patch and Refuse return at once, so
        /// ordinary inventories cost only this bool check.
        /// </summary>
        private static bool _anyBin;

        /// <summary>
        /// Case-insensitive set of accepted prefab names for bins. It is built lazily by Refuse on
        /// first need, or whenever RebuildAllowed is called.
        /// </summary>
        private static HashSet<string> _allowed;

        /// <summary>
        /// Weak keys: an entry does not keep its Inventory alive and disappears when the inventory
        /// is collected.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, EP_BulkBin> Bins =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, EP_BulkBin>();

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, EP_Cabinet> Cabinets =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, EP_Cabinet>();

        /// <summary>
        /// Starts 10 seconds in the past so the very first Say passes the one-second gap check.
        /// </summary>
        private static float _lastMessage = -10f;

        internal static void RebuildAllowed()
        {
            // Built into a new set and assigned only at the end, so Refuse never reads a
            // half-filled list.
            HashSet<string> set = new HashSet<string>(BuiltIn, StringComparer.OrdinalIgnoreCase);
            // Extras may be split by commas, semicolons or newlines. For example, "Honey;
            // Feathers,\n" gives "Honey" and " Feathers", and the trim below cleans the second.
            // With no config entry, only the built-in names are used.
            foreach (string part in (Plugin.ExtraItems != null ? Plugin.ExtraItems.Value : "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                // Catches entries made only of spaces, which survive RemoveEmptyEntries but trim
                // to nothing.
                if (name.Length > 0)
                {
                    set.Add(name);
                }
            }

            _allowed = set;
        }

        internal static void Register(Inventory inv, EP_BulkBin bin)
        {
            if (inv == null || bin == null)
            {
                return;
            }

            _anyBin = true;
            // ConditionalWeakTable.Add throws if the key is already present. Removing first lets a
            // re-awakened container rebind its inventory to the newer component.
            Bins.Remove(inv);
            Bins.Add(inv, bin);
        }

        // A Cabinet: the same refusal, but without a one-kind lock.
        internal static void RegisterCabinet(Inventory inv, EP_Cabinet cab)
        {
            if (inv == null || cab == null)
            {
                return;
            }

            _anyBin = true;
            Cabinets.Remove(inv);
            Cabinets.Add(inv, cab);
        }

        /// <summary>
        /// Returns true to refuse. The blocked list beats the extras list, and the extras list
        /// beats the cabinet's own CanHold. So a name on both lists is refused.
        /// </summary>
        private static bool RefuseCabinet(EP_Cabinet cab, ItemDrop.ItemData item, bool speak)
        {
            string name = PrefabNameOf(item);
            bool ok;
            if (CabinetConfig.IsBlocked(name))
            {
                ok = false;
            }
            else if (CabinetConfig.IsExtra(name))
            {
                ok = true;
            }
            else
            {
                ok = cab.CanHold(item);
            }

            if (!ok && speak)
            {
                Say("Cabinet: not accepted");
            }

            return !ok;
        }

        private static string PrefabNameOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
            {
                return "";
            }

            string name = item.m_dropPrefab.name;
            // Strips the seven-character "(Clone)" suffix Unity adds to instances, e.g.
            // "Stone(Clone)" becomes "Stone". This lets names match the plain prefab names in the
            // lists.
            return name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7) : name;
        }

        private static void Say(string text)
        {
            // At most one message per second of unscaled time, so repeated refusals during a drag
            // or a bulk move do not flood the screen. Without a local player, nothing is shown.
            if (Player.m_localPlayer == null || Time.unscaledTime - _lastMessage < 1f)
            {
                return;
            }

            _lastMessage = Time.unscaledTime;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        // Whether to refuse: a cabinet by its own rules; a bin anything not on its list, or of a
        // different kind than what it already holds.
        internal static bool Refuse(Inventory inv, ItemDrop.ItemData item, bool speak)
        {
            // Cabinets are checked first, so an inventory registered as both is judged only by the
            // cabinet rules.
            if (!_anyBin || item == null || inv == null)
            {
                return false;
            }

            EP_Cabinet cab;
            if (Cabinets.TryGetValue(inv, out cab))
            {
                return RefuseCabinet(cab, item, speak);
            }

            EP_BulkBin bin;
            if (!Bins.TryGetValue(inv, out bin))
            {
                return false;
            }

            if (_allowed == null)
            {
                RebuildAllowed();
            }

            // The rack takes wood only; the bin takes the built-in set plus the configured extras.
            string label = bin.WoodRack ? "Woodpile rack" : "Bulk bin";
            // Matches the drop prefab's name, not the display name. An item without a drop prefab
            // gives "", which is in neither set, so it is refused.
            bool ok = (bin.WoodRack ? WoodAllowed : _allowed).Contains(PrefabNameOf(item));
            if (!ok)
            {
                if (speak)
                {
                    Say(label + ": not accepted");
                }

                return true;
            }

            // The one-kind rule looks only at the first item. An empty bin takes any allowed
            // material, and further stacks of the same material pass because their m_name matches.
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            if (items.Count > 0 && items[0].m_shared.m_name != item.m_shared.m_name)
            {
                if (speak)
                {
                    Say(label + ": only " + Localization.instance.Localize(items[0].m_shared.m_name));
                }

                return true;
            }

            return false;
        }

        // Registers the inventory of each bin and cabinet when its container wakes.
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class ContainerAwake
        {
            private static void Postfix(Container __instance)
            {
                // Both lookups run independently, so an object carrying both components is
                // registered in both tables. Refuse then uses the cabinet entry.
                EP_BulkBin bin = __instance.GetComponentInParent<EP_BulkBin>();
                if (bin != null)
                {
                    Register(__instance.GetInventory(), bin);
                }

                EP_Cabinet cab = __instance.GetComponentInParent<EP_Cabinet>();
                if (cab != null)
                {
                    RegisterCabinet(__instance.GetInventory(), cab);
                }
            }
        }

        // The woodpile rack's hover text names its contents, or the remembered material when empty.
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static class ContainerHover
        {
            private static void Postfix(Container __instance, ref string __result)
            {
                // An empty hover result gives nothing to insert into, and the patch leaves it
                // untouched.
                if (!_anyBin || string.IsNullOrEmpty(__result))
                {
                    return;
                }

                Inventory inv = __instance.GetInventory();
                EP_BulkBin bin;
                if (inv == null || !Bins.TryGetValue(inv, out bin) || !bin.WoodRack)
                {
                    return;
                }

                List<ItemDrop.ItemData> items = inv.GetAllItems();
                // Live contents win over memory. The record is used only when the rack is empty,
                // and with neither the text stays unchanged.
                string material = items.Count > 0 ? items[0].m_shared.m_name : bin.RememberedMaterial();
                if (string.IsNullOrEmpty(material))
                {
                    return;
                }

                // Slot the material in right after the name, before the usage hints.
                string name = Localization.instance.Localize(__instance.m_name);
                // Inserts after the first occurrence of the localized container name, e.g.
                // "Woodpile rack" becomes "Woodpile rack (Wood)". If the name is not found in the
                // text, nothing is added.
                int at = __result.IndexOf(name, StringComparison.Ordinal);
                if (at >= 0)
                {
                    __result = __result.Insert(at + name.Length,
                        " (" + Localization.instance.Localize(material) + ")");
                }
            }
        }

        // Records the material inside whenever the bin saves; an empty bin keeps the last record.
        [HarmonyPatch(typeof(Container), "Save")]
        private static class ContainerSave
        {
            private static void Postfix(Container __instance)
            {
                Inventory inv = __instance.GetInventory();
                EP_BulkBin bin;
                if (!_anyBin || inv == null || !Bins.TryGetValue(inv, out bin))
                {
                    return;
                }

                ZNetView view = bin.View;
                // Only the ZDO's owner writes the record.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }

                List<ItemDrop.ItemData> items = inv.GetAllItems();
                // Returning on an empty bin is what keeps the last material remembered after the
                // bin is emptied.
                if (items.Count == 0)
                {
                    return;
                }

                string material = items[0].m_shared.m_name;
                // Skips the write when the stored name already matches.
                if (view.GetZDO().GetString(EP_BulkBin.MaterialKey, "") != material)
                {
                    view.GetZDO().Set(EP_BulkBin.MaterialKey, material);
                }
            }
        }

        /// <summary>
        /// CanAddItem is the silent probe (speak false), so checks made without an actual add show
        /// no message. The AddItem overloads below speak.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class CanAddItemData
        {
            // Runs ahead of other prefixes. Returning false skips the game's method and leaves
            // __result false, so the caller sees the add fail.
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refuse(__instance, item, false))
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        private static class AddItemData
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refuse(__instance, item, true))
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        private static class AddItemDataPos
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refuse(__instance, item, true))
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        /// <summary>
        /// The prefab overload has no ItemData, so FromPrefab supplies one. A prefab without an
        /// ItemDrop gives null, which Refuse lets through.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(GameObject), typeof(int) })]
        private static class AddItemPrefab
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Inventory __instance, GameObject prefab, ref bool __result)
            {
                if (!Refuse(__instance, FromPrefab(prefab), true))
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        /// <summary>
        /// This overload also takes amounts, position and a flag. Only the item is checked, so the
        /// verdict is the same as for the plain AddItem.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[]
        {
            typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)
        })]
        private static class AddItemSlot
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refuse(__instance, item, true))
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        private static ItemDrop.ItemData FromPrefab(GameObject prefab)
        {
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return itemDrop != null ? itemDrop.m_itemData : null;
        }

        /// <summary>
        /// Prefab names, not display names. RebuildAllowed copies them into a case-insensitive set
        /// together with the configured extras.
        /// </summary>
        private static readonly string[] BuiltIn =
        {
            // rocks
            "Stone", "Flint", "Coal", "Grausten", "BlackMarble", "Obsidian",
            // from the wild
            "SulfurStone", "Tar", "Ice", "FaderEmber", "SurtlingCore", "BlackCore",
            // from trees
            "Resin", "Sap",
            // from swamps
            "Ooze", "Guck",
            // raw ore
            "CopperOre", "TinOre", "IronOre", "SilverOre", "FlametalOreNew",
            // scrap
            "IronScrap", "BlackMetalScrap", "EP_FlametalScrap", "CopperScrap", "BronzeScrap",
            "EP_TinScrap", "EP_SilverScrap",
            // from creatures
            "BoneFragments", "CharredBone", "WitheredBone", "Chitin", "Carapace", "Mandible"
        };

        // The rack's kinds: the sorts of wood.
        private static readonly HashSet<string> WoodAllowed = new HashSet<string>(new[]
        {
            "Wood", "FineWood", "RoundLog", "YggdrasilWood", "Blackwood", "ElderBark", "Frostwood"
        }, StringComparer.OrdinalIgnoreCase);

    }

    // Settings for how a bin's contents are shown; any change bumps Version and raises Changed.
    internal static class FillConfig
    {
        /// <summary>
        /// Raised after Version has been incremented, so handlers already see the new number.
        /// </summary>
        internal static event System.Action Changed;
        internal static ConfigEntry<float> HalfX;
        internal static ConfigEntry<float> HalfZ;
        internal static ConfigEntry<float> CenterX;
        internal static ConfigEntry<float> CenterZ;
        internal static ConfigEntry<float> FloorY;
        internal static ConfigEntry<float> RimY;
        internal static ConfigEntry<float> PieceScale;
        internal static ConfigEntry<float> MoundInset;
        internal static ConfigEntry<float> MoundMax;
        internal static ConfigEntry<float> PeakSize;
        internal static ConfigEntry<float> MoundBulge;
        internal static ConfigEntry<float> MoundCurve;
        internal static ConfigEntry<float> Scatter;
        internal static ConfigEntry<float> Packing;
        internal static ConfigEntry<int> Layers;
        internal static ConfigEntry<bool> FillSides;
        /// <summary>
        /// Rises by one on each change to any of the bound entries. A copy kept elsewhere that
        /// differs from it means the settings changed since that copy was taken.
        /// </summary>
        internal static int Version;

        /// <summary>
        /// Must run before any entry is read, since every ConfigEntry field stays null until then.
        /// All entries share the "Bulk bin fill display" section.
        /// </summary>
        internal static void Bind(BaseUnityPlugin p)
        {
            HalfX = BindFloat(p, "Inside half width", 0.75f, "Half of the inside width (left to right) the contents may fill. Lower it if pieces poke through the walls.");
            HalfZ = BindFloat(p, "Inside half depth", 0.75f, "Half of the inside depth (front to back).");
            CenterX = BindFloat(p, "Inside center X", 0f, "Shifts the filled area sideways.");
            CenterZ = BindFloat(p, "Inside center Z", 0f, "Shifts the filled area front to back.");
            FloorY = BindFloat(p, "Floor height", 0.1f, "Height of the top of the floor above the bottom of the bin.");
            RimY = BindFloat(p, "Rim height", 1f, "Height of the top of the walls. The pile is level with this before the mound starts.");
            PieceScale = BindFloat(p, "Piece size", 1f, "Multiplies the size of each shown piece (1 = about a quarter of a metre).");
            Scatter = BindFloat(p, "Scatter", 1f, "How far pieces wander from their grid spot (1 = up to half the spacing between pieces in any direction, 0 = neat grid). Rotation is always fully random.");
            Packing = BindFloat(p, "Packing", 0.6f, "Distance between neighbouring pieces as a fraction of a piece's size. Lower packs the pile tighter (more pieces, less see-through), 1 = touching side by side.");
            // The only entry with an enforced range, 1 to 4. The float entries accept any value.
            Layers = p.Config.Bind("Bulk bin fill display", "Visible layers", 2,
                new ConfigDescription("How many layers under the surface are drawn, so you cannot see gaps into the pile. 1 = surface only.",
                    new AcceptableValueRange<int>(1, 4)));
            MoundInset = BindFloat(p, "Mound edge gap", 0f, "Distance from the walls where the mound starts to rise above the rim. Nothing rises right at the lip.");
            MoundMax = BindFloat(p, "Mound height", 0.7f, "Height of the mound's flat top above the rim (the no-build space above the bin is 1 m).");
            PeakSize = BindFloat(p, "Mound top size", 0.1f, "Width of the flat top of the mound. A wider top looks less like a spike but makes the sides steeper.");
            MoundBulge = BindFloat(p, "Mound bulge", 0.9f, "Shape of the mound seen from above. 0 = straight-sided pyramid with square contours, 1 = round. In between the corner ridges bulge out like a heap.");
            MoundCurve = BindFloat(p, "Mound curve", 0.8f, "Profile of the mound's sides. 1 = straight slope; above 1 the foot flares out gently toward the walls and the top is steeper; below 1 the sides bulge out like a dome.");
            FillSides = p.Config.Bind("Bulk bin fill display", "Fill behind the gaps", true,
                "Show pieces behind the gaps between the wall beams so the bin does not look empty from the side.");
            // Covers all fourteen float entries, and the two lines after it cover Layers and
            // FillSides. So every bound setting raises Changed.
            foreach (var c in new[] { HalfX, HalfZ, CenterX, CenterZ, FloorY, RimY, PieceScale, Scatter, Packing, MoundInset, MoundMax, PeakSize, MoundBulge, MoundCurve })
            {
                c.SettingChanged += (sender, args) => Raise();
            }

            Layers.SettingChanged += (sender, args) => Raise();
            FillSides.SettingChanged += (sender, args) => Raise();
        }

        private static void Raise()
        {
            Version++;
            // The null check covers the case where nothing has subscribed yet.
            if (Changed != null)
            {
                Changed();
            }
        }

        private static ConfigEntry<float> BindFloat(BaseUnityPlugin p, string key, float value, string description)
        {
            return p.Config.Bind("Bulk bin fill display", key, value, description);
        }
    }
}
