using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;


namespace BelsaNix;

public static class PrefabBuilder
{
    /// A saved ItemStand keeps the Index it was placed with. Armor stands are one
    /// more mount, so inside the armor stand prefab the stands start at this.
    public const int ArmorStandIndexBase = 100;

    /// <summary>
    /// Adds a WearNTear block so the prefab can be hammered apart, and points it at the
    /// look groups. When only some look groups exist, the missing ones are added empty.
    /// </summary>
    public static WearNTear AddWearNTear(GameObject root, BakedPrefab data)
    {
        var wear = root.GetComponent<WearNTear>();
        if (wear == null)
        {
            wear = root.AddComponent<WearNTear>();
        }

        // A health of zero or less keeps the health the component already has.
        if (data.health > 0f)
        {
            wear.m_health = data.health;
        }

        // A prefab laid out with some look groups gets empty ones for the rest, so the
        // WearNTear always has something to switch to and never throws on a null.
        wear.m_autoCreateFragments = false;
        var n = root.transform.Find("EP_New");
        var w = root.transform.Find("EP_Worn");
        var b = root.transform.Find("EP_Broken");
        // With no look group at all, nothing is made, and whatever m_new, m_worn and m_broken
        // already hold stays.
        if (n != null || w != null || b != null)
        {
            if (n == null)
            {
                n = EmptyLook(root, "EP_New", true);
            }

            if (w == null)
            {
                w = EmptyLook(root, "EP_Worn", false);
            }

            if (b == null)
            {
                b = EmptyLook(root, "EP_Broken", false);
            }
        }

        if (n != null)
        {
            wear.m_new = n.gameObject;
        }

        if (w != null)
        {
            wear.m_worn = w.gameObject;
        }

        if (b != null)
        {
            wear.m_broken = b.gameObject;
        }

        var fields = data.wearNTear;
        if (fields == null)
        {
            // Without captured fields, only health and look groups are set.
            return wear;
        }

        // A null name, or one that is not a MaterialType, keeps the current material type.
        if (Enum.TryParse(fields.materialType, out WearNTear.MaterialType material))
        {
            wear.m_materialType = material;
        }

        wear.m_supports = fields.supports;
        wear.m_noRoofWear = fields.noRoofWear;
        wear.m_noSupportWear = fields.noSupportWear;
        wear.m_burnable = fields.burnable;
        wear.m_snowDamageImmune = fields.snowDamageImmune;
        wear.m_ashDamageImmune = fields.ashDamageImmune;
        wear.m_ashDamageResist = fields.ashDamageResist;
        wear.m_minToolTier = fields.minToolTier;
        wear.m_hitNoise = fields.hitNoise;
        wear.m_destroyNoise = fields.destroyNoise;
        wear.m_triggerPrivateArea = fields.triggerPrivateArea;

        if (fields.damages != null)
        {
            // Holding the modifiers as one object means every SetValue below lands on the same
            // value. The cast further down stores that value back on the WearNTear.
            object d = wear.m_damages;
            foreach (var pair in fields.damages)
            {
                var fieldInfo = d.GetType().GetField(pair.Key);
                if (fieldInfo == null || !fieldInfo.FieldType.IsEnum)
                {
                    continue;
                }

                try
                {
                    // Enum.Parse throws on a name the enum lacks, and matches case-sensitively.
                    // That one entry is dropped and the field keeps its value.
                    fieldInfo.SetValue(d, Enum.Parse(fieldInfo.FieldType, pair.Value));
                }
                catch (Exception)
                {
                }
            }

            wear.m_damages = (HitData.DamageModifiers)d;
        }

        return wear;
    }

    private static Transform EmptyLook(GameObject root, string name, bool on)
    {
        // Only EP_New is made active, matching the look groups that Fill makes.
        var child = new GameObject(name);
        child.transform.SetParent(root.transform, false);
        child.layer = LayerMask.NameToLayer("piece");
        child.SetActive(on);
        return child.transform;
    }

    /// <summary>
    /// True when every mod this capture relied on is loaded. The capture records the
    /// sources it read the meshes from, and each one that is not loaded is reported.
    /// </summary>
    public static bool RequiredModsLoaded(BakedPrefab data, List<string> problems)
    {
        var loaded = true;
        // No capture, or no source list, counts as loaded.
        if (data == null || data.sources == null)
        {
            return loaded;
        }

        foreach (var source in data.sources)
        {
            // A source without a GUID cannot be checked and is ignored.
            if (source == null || string.IsNullOrEmpty(source.guid))
            {
                continue;
            }

            // Sources are matched by GUID alone. The name and Thunderstore id are only used in the
            // message.
            if (Chainloader.PluginInfos.ContainsKey(source.guid))
            {
                continue;
            }

            // The loop does not stop here, so every missing mod is listed. When problems is null,
            // only the result is given.
            loaded = false;
            problems?.Add("required mod is not loaded: " +
                          (string.IsNullOrEmpty(source.name) ? source.guid : source.name) +
                          " (" + source.guid + ")" +
                          (string.IsNullOrEmpty(source.thunderstore) ? "" : ", Thunderstore " + source.thunderstore));
        }

        return loaded;
    }

    /// <summary>Fills a root with the baked meshes and colliders and adds the components that make it a piece.</summary>
    public static string BuildPiece(GameObject root, BakedPrefab data, Func<string, GameObject> lookup, List<string> problems)
    {
        // A prefab whose source mod is not installed is skipped rather than given holes
        // where that mod's parts should be. The message says what is missing, so the
        // player can install it and register again rather than chase a bug.
        if (!RequiredModsLoaded(data, problems))
        {
            return "skipped, a required mod is not loaded";
        }

        // Fill runs first because the look groups and group children it makes are what the later
        // steps find and reuse.
        var report = Fill(root, data, lookup, problems);

        var piece = root.GetComponent<Piece>();
        if (piece == null)
        {
            piece = root.AddComponent<Piece>();
        }

        piece.m_noClipping = data.noClipping;
        piece.m_allowRotatedOverlap = true;

        AddDoors(root, data, lookup, problems);
        AddNameplates(root, data, lookup, problems);
        AddStands(root, data, lookup, problems);
        // This needs a ZNetView already on the root; none is added here.
        AddArmorStands(root, data, lookup, problems);
        // This runs after Fill, so the EP_New, EP_Worn and EP_Broken children it made are found.
        AddWearNTear(root, data);
        // This runs after AddWearNTear because the effects are copied into the root's Piece and
        // WearNTear. A component that is missing is reported instead.
        CopyEffects(root, data, lookup, problems);

        if (data.blockedByFurniture)
        {
            root.AddComponent<EPBlockedByFurniture>();
        }

        // The marker is always added. Offset and scale change it only when captured, and a scale
        // of zero or less keeps its default.
        var marker = root.AddComponent<EPFrontMarker>();
        if (data.frontMarker != null && data.frontMarker.offset != null)
        {
            marker.Offset = data.frontMarker.offset.ToVector();
            if (data.frontMarker.scale > 0f)
            {
                marker.Scale = data.frontMarker.scale;
            }
        }

        root.layer = LayerMask.NameToLayer("piece");
        // The summary is returned even when problems lists parts that failed.
        return report;
    }

    /// <summary>
    /// A door copies the visible children, the Animator settings and the door settings
    /// of its vanilla source, and is placed at its own captured pivot.
    /// </summary>
    public static void AddDoors(GameObject root, BakedPrefab data, Func<string, GameObject> lookup, List<string> problems)
    {
        if (data.doors == null)
        {
            return;
        }

        var pieceLayer = LayerMask.NameToLayer("piece");
        foreach (var capture in data.doors)
        {
            var part = lookup(capture.sourcePrefab);
            var door = part != null ? part.GetComponent<Door>() : null;
            var animator = part != null ? part.GetComponent<Animator>() : null;
            if (door == null || animator == null)
            {
                problems.Add("door " + capture.group + ": no Door and Animator on the vanilla '" + capture.sourcePrefab + "'");
                continue;
            }

            // The door's own root becomes the child's local space, so the pivot lands where
            // the custom model put it.
            var child = new GameObject(capture.group);
            child.transform.SetParent(root.transform, false);
            child.transform.localPosition = capture.xform.position.ToVector();
            child.transform.localRotation = capture.xform.rotation.ToQuaternion();
            child.transform.localScale = capture.xform.scale.ToVector();
            child.layer = pieceLayer;

            var wear = part.GetComponent<WearNTear>();

            var cloneOfTop = new Dictionary<Transform, Transform>();
            foreach (Transform t in part.transform)
            {
                var topObject = t.gameObject;
                if (!topObject.activeSelf)
                {
                    continue;
                }

                // The vanilla damage-state objects are left out, so the door copy carries no
                // second set of looks.
                if (wear != null && (topObject == wear.m_new || topObject == wear.m_worn || topObject == wear.m_broken))
                {
                    continue;
                }

                // The vanilla door's snap points are not copied, so the door adds none to the
                // piece.
                if (topObject.CompareTag("snappoint"))
                {
                    continue;
                }

                var clone = UnityEngine.Object.Instantiate(topObject, child.transform, false);
                // Instantiate appends "(Clone)" to the name. Restoring it keeps the transform
                // paths that the copied Animator controller and the OpenEnable lookup rely on.
                clone.name = topObject.name;
                // Only direct children are walked, and each copy brings its whole subtree. This
                // map lets deeper vanilla transforms be found on the copy.
                cloneOfTop[t] = clone.transform;
            }

            // The copy has no LODGroup, so renderers that only belong to the lower levels
            // are switched off on the clones.
            var lod = part.GetComponent<LODGroup>();
            if (lod != null)
            {
                var lods = lod.GetLODs();

                // A renderer the top level already has is the same object, and switching it
                // off for another level would take it away from the top level too.
                var shown = new HashSet<Renderer>();
                if (lods.Length > 0 && lods[0].renderers != null)
                {
                    foreach (var r in lods[0].renderers)
                    {
                        shown.Add(r);
                    }
                }

                // Level 0 is the one kept visible, so the walk starts at 1.
                for (var level = 1; level < lods.Length; level++)
                {
                    if (lods[level].renderers == null)
                    {
                        continue;
                    }

                    foreach (var r in lods[level].renderers)
                    {
                        if (r == null || shown.Contains(r))
                        {
                            continue;
                        }

                        // A renderer under a child that was not copied maps to null and is passed
                        // over.
                        var clone = MapInClone(r.transform, part.transform, cloneOfTop);
                        var cloneRenderer = clone != null ? clone.GetComponent<Renderer>() : null;
                        if (cloneRenderer != null)
                        {
                            cloneRenderer.enabled = false;
                        }
                    }
                }
            }

            // Renderers with a snow material are hidden on the copy.
            foreach (var renderer in child.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                foreach (var mat in materials)
                {
                    // The match is case-insensitive on the material name, and a single matching
                    // material hides the whole renderer.
                    if (mat == null || mat.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    renderer.enabled = false;
                    break;
                }
            }

            // The Animator sits on the child, which holds the copied top-level children under
            // their own names. The controller's clips therefore bind to the same relative paths
            // they had under the vanilla root.
            var anim = child.AddComponent<Animator>();
            anim.runtimeAnimatorController = animator.runtimeAnimatorController;
            anim.avatar = animator.avatar;
            anim.applyRootMotion = animator.applyRootMotion;
            anim.cullingMode = animator.cullingMode;

            if (root.GetComponent<EPModelDoors>() == null)
            {
                root.AddComponent<EPModelDoors>();
            }

            var mine = child.AddComponent<EPDoor>();
            mine.Id = capture.group;
            mine.DoorName = door.m_name;
            mine.CanNotBeClosed = door.m_canNotBeClosed;
            mine.InvertedOpenClosedText = door.m_invertedOpenClosedText;
            mine.CheckGuardStone = door.m_checkGuardStone;
            mine.HoverOffset = door.m_hoverOffset;
            mine.OpenEffects = door.m_openEffects;
            mine.CloseEffects = door.m_closeEffects;

            // OpenEnable is found on the copy by its path below the vanilla root.
            if (door.m_openEnable != null)
            {
                var path = new List<string>();
                // The walk stops below the vanilla root, so the path starts at a top-level child,
                // which matches where the copies sit under child. When OpenEnable is the vanilla
                // root itself, the path is empty and child stands in for it.
                for (var t = door.m_openEnable.transform; t != null && t != part.transform; t = t.parent)
                {
                    path.Insert(0, t.name);
                }

                var openOnClone = path.Count == 0 ? child.transform : child.transform.Find(string.Join("/", path.ToArray()));
                mine.OpenEnable = openOnClone != null ? openOnClone.gameObject : null;
            }
        }
    }

    /// <summary>
    /// Finds the copy of a vanilla transform by following its sibling indices down from
    /// the clone of its top-level ancestor.
    /// </summary>
    private static Transform MapInClone(Transform src, Transform vanillaRoot, Dictionary<Transform, Transform> cloneOfTop)
    {
        // For example, for vanillaRoot/A/B/C, where B is the third child of A and C the first
        // child of B, the path is [2, 0]. The result is the copy of A, then its child 2, then that
        // one's child 0. This relies on the copy keeping the vanilla child order.
        var path = new List<int>();
        Transform t = src;
        while (t != null && t.parent != vanillaRoot)
        {
            path.Insert(0, t.GetSiblingIndex());
            t = t.parent;
        }

        // t is null when src is the vanilla root itself or not under it. It has no entry when its
        // top-level ancestor was skipped.
        if (t == null || !cloneOfTop.TryGetValue(t, out var clone))
        {
            return null;
        }

        foreach (var index in path)
        {
            if (index >= clone.childCount)
            {
                return null;
            }

            clone = clone.GetChild(index);
        }

        return clone;
    }

    /// <summary>
    /// A sign in the file becomes a text widget copied from the vanilla piece. The
    /// vanilla piece itself is never part of the result, only its canvas is copied.
    /// </summary>
    public static void AddNameplates(GameObject root, BakedPrefab data, Func<string, GameObject> lookup, List<string> problems)
    {
        if (data.signMarkers == null)
        {
            return;
        }

        foreach (var marker in data.signMarkers)
        {
            if (!marker.active || string.IsNullOrEmpty(marker.group))
            {
                continue;
            }

            // Markers that share a group share one EPNameplate, and the last marker's limit and
            // widget are kept.
            var frame = GroupChild(root, marker.group, LayerMask.NameToLayer("piece"));
            var nameplate = frame.GetComponent<EPNameplate>();
            if (nameplate == null)
            {
                nameplate = frame.AddComponent<EPNameplate>();
            }

            // A limit of zero or less means none was captured, and 50 is used.
            nameplate.CharacterLimit = marker.characterLimit > 0 ? marker.characterLimit : 50;
            // Widget is null when the copy failed, and the reason is in problems.
            nameplate.Widget = CloneWidget(frame.transform, marker, lookup, problems);
        }
    }

    /// <summary>True when the capture has at least one armor stand.</summary>
    public static bool HasArmorStand(BakedPrefab data)
    {
        return data != null && data.armorStands != null && data.armorStands.Count > 0;
    }

    /// <summary>
    /// Adds a copy of the vanilla armor stand under the model. The copy loses its own
    /// ZNetView, Piece and WearNTear, and everything on it that pointed at its ZNetView
    /// is pointed at the model root's ZNetView instead.
    /// </summary>
    public static void AddArmorStands(GameObject root, BakedPrefab data, Func<string, GameObject> lookup, List<string> problems)
    {
        if (!HasArmorStand(data))
        {
            return;
        }

        if (data.armorStands.Count > 1)
        {
            problems.Add("armor stand: " + data.armorStands.Count + " in the file, only the first is used");
        }

        var capture = data.armorStands[0];
        if (capture == null || capture.xform == null)
        {
            problems.Add("armor stand: no place in the file");
            return;
        }

        // The copy's references are pointed at this ZNetView, so without one there is nothing to
        // hand them to.
        var view = root.GetComponent<ZNetView>();
        if (view == null)
        {
            problems.Add("armor stand: the model root has no ZNetView");
            return;
        }

        var source = lookup(capture.sourcePrefab);
        if (source == null || source.GetComponent<ArmorStand>() == null)
        {
            problems.Add("armor stand: '" + capture.sourcePrefab + "' is not a vanilla armor stand");
            return;
        }

        // Kept inactive while it is cleaned up, so the copy does not wake up and
        // register itself with the network.
        var holder = new GameObject("EP_ArmorStandHolder");
        holder.SetActive(false);
        var copy = UnityEngine.Object.Instantiate(source, holder.transform);
        copy.name = "EP_ArmorStand";

        // Every field on the copy that points at its own ZNetView.
        var backRefs = new List<KeyValuePair<Component, System.Reflection.FieldInfo>>();
        var copyView = copy.GetComponent<ZNetView>();
        if (copyView != null)
        {
            foreach (var comp in copy.GetComponentsInChildren<Component>(true))
            {
                if (comp == null || comp is ZNetView)
                {
                    continue;
                }

                foreach (var field in comp.GetType().GetFields(System.Reflection.BindingFlags.Public |
                                                               System.Reflection.BindingFlags.NonPublic |
                                                               System.Reflection.BindingFlags.Instance))
                {
                    // These references are collected before the ZNetView is destroyed. Unity
                    // treats a destroyed object as equal to null, so after the destroy every unset
                    // ZNetView field would compare equal to the removed view as well.
                    if (field.FieldType != typeof(ZNetView) || (ZNetView)field.GetValue(comp) != copyView)
                    {
                        continue;
                    }

                    backRefs.Add(new KeyValuePair<Component, System.Reflection.FieldInfo>(comp, field));
                }
            }
        }

        // The copy keeps only its visuals and the stand; the model root owns the network object.
        foreach (var component in new Component[] { copy.GetComponent<ZNetView>(), copy.GetComponent<Piece>(), copy.GetComponent<WearNTear>() })
        {
            if (component != null)
            {
                // DestroyImmediate is used instead of Destroy because Destroy waits for the end of
                // the frame. With Destroy, the copy would still carry its own ZNetView when it is
                // moved under the model root below.
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        foreach (var back in backRefs)
        {
            // This runs after the destroy loop, so every collected field ends up pointing at the
            // root's ZNetView rather than the removed one.
            back.Value.SetValue(back.Key, view);
        }

        var stand = copy.GetComponent<ArmorStand>();
        stand.m_netViewOverride = view;
        foreach (var equipment in copy.GetComponentsInChildren<VisEquipment>(true))
        {
            equipment.m_nViewOverride = view;
        }

        Debug.Log("EP Ghost Box: armor stand copy, " + backRefs.Count + " ZNetView reference(s) pointed to the model root");

        stand.m_startPose = capture.pose;
        copy.AddComponent<EPArmorStandLink>();

        // Moved onto the model before the holder is destroyed, or it would go with it.
        copy.transform.SetParent(root.transform, false);
        copy.transform.localPosition = capture.xform.position.ToVector();
        copy.transform.localRotation = capture.xform.rotation.ToQuaternion();
        copy.transform.localScale = capture.xform.scale.ToVector();
        // Destroy runs at the end of the frame. The copy has already been moved out by then, so
        // only the empty holder goes.
        UnityEngine.Object.Destroy(holder);
    }

    /// <summary>
    /// Each captured stand becomes an EPItemStand on its group child, with an Index, a
    /// Slot, the vanilla ItemStand it copies, an attach point and a drop point. When the
    /// prefab also has an armor stand, the indices start at <see cref="ArmorStandIndexBase"/>.
    /// </summary>
    public static void AddStands(GameObject root, BakedPrefab data, Func<string, GameObject> lookup, List<string> problems)
    {
        if (data.stands == null)
        {
            return;
        }

        var pieceLayer = LayerMask.NameToLayer("piece");
        for (var index = 0; index < data.stands.Count; index++)
        {
            var capture = data.stands[index];
            if (string.IsNullOrEmpty(capture.group) || capture.xform == null || capture.attachXform == null)
            {
                continue;
            }

            var part = lookup(capture.sourcePrefab);
            var stand = part != null ? part.GetComponentInChildren<ItemStand>(true) : null;
            if (stand == null)
            {
                problems.Add("stand " + index + ": no ItemStand on the vanilla '" + capture.sourcePrefab + "'");
                continue;
            }

            var holder = GroupChild(root, capture.group, pieceLayer);
            var mine = holder.GetComponent<EPItemStand>();
            if (mine == null)
            {
                mine = holder.AddComponent<EPItemStand>();
            }

            // The index is the stand's position in the file, counting skipped entries, so a stand
            // keeps its index when an earlier one fails. For example, the third stand of a prefab
            // with an armor stand gets 102.
            mine.Index = (HasArmorStand(data) ? ArmorStandIndexBase : 0) + index;
            mine.Slot = capture.slot ?? "";
            mine.Source = stand;

            // An older capture has no rejection list, so the prefab falls back to the
            // vanilla stand's kind: a standing stand refuses long items.
            if (capture.rejectTypes != null)
            {
                // An empty list is kept as given and rejects nothing. Only a missing list falls
                // back.
                mine.RejectTypes = capture.rejectTypes;
            }
            else if (stand.m_orientationType == ItemStand.Orientation.Standing)
            {
                // This is a copy, so changing one stand's list leaves the shared LongTypes
                // unchanged.
                mine.RejectTypes = new List<string>(EPItemStand.LongTypes);
            }

            // The vanilla drop point is carried over relative to the vanilla root, so
            // turning the piece turns the drop point with it.
            mine.Attach = NewChild(holder, "EP_Attach", capture.attachXform, pieceLayer).transform;
            // This falls back to the stand itself when the vanilla stand names no drop point.
            var dropPoint = stand.m_dropSpawnPoint != null ? stand.m_dropSpawnPoint : stand.transform;
            // The drop point is first expressed relative to the vanilla root, then placed by the
            // captured xform, so the vanilla root's own world pose cancels out. Only position and
            // rotation are taken from the result; its scale is dropped.
            var local = Matrix4x4.TRS(capture.xform.position.ToVector(), capture.xform.rotation.ToQuaternion(), capture.xform.scale.ToVector())
                      * (part.transform.worldToLocalMatrix * dropPoint.localToWorldMatrix);
            var drop = new GameObject("EP_Drop");
            drop.transform.SetParent(holder.transform, false);
            drop.transform.localPosition = local.GetColumn(3);
            drop.transform.localRotation = local.rotation;
            drop.layer = pieceLayer;
            mine.DropPoint = drop.transform;
        }
    }

    /// <summary>
    /// Copies the vanilla text widget rather than remaking it, so the font, the material
    /// and the outline are the game's own and keep their atlas.
    /// </summary>
    private static TextMeshProUGUI CloneWidget(Transform parent, BakedSign marker, Func<string, GameObject> lookup, List<string> problems)
    {
        var part = lookup(marker.sourcePrefab);
        var sign = part != null ? part.GetComponent<Sign>() : null;
        var widget = sign != null ? sign.m_textWidget : null;
        if (widget == null)
        {
            problems.Add("nameplate: no text widget on the vanilla '" + marker.sourcePrefab + "'");
            return null;
        }

        Canvas canvas = null;
        // The search starts at the widget itself, so a widget that is its own canvas is found.
        for (var t = widget.transform; t != null && canvas == null; t = t.parent)
        {
            canvas = t.GetComponent<Canvas>();
        }

        if (canvas == null)
        {
            problems.Add("nameplate: the vanilla sign's text has no canvas");
            return null;
        }

        var vanillaRoot = part.transform;

        // The canvas is nested under local transforms of the vanilla piece. The copy
        // takes their combined position, rotation and scale, so the text comes out
        // where the sign had it.
        var framing = Matrix4x4.identity;
        // For example, a canvas at local (0, 1, 0) under a child at (0, 0, 0.5) with scale 2 ends
        // up at (0, 2, 0.5) relative to the vanilla root.
        for (var t = canvas.transform; t != null && t != vanillaRoot; t = t.parent)
        {
            framing = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * framing;
        }

        var onCanvas = new List<string>();
        // The path leaves out the canvas's own name, so renaming the copy does not break the Find
        // below. The path is empty when the text sits on the canvas object itself.
        for (var t = widget.transform; t != null && t != canvas.transform; t = t.parent)
        {
            onCanvas.Insert(0, t.name);
        }

        var path = string.Join("/", onCanvas.ToArray());

        var frame = new GameObject("EP_NameplateFrame");
        frame.transform.SetParent(parent, false);
        // The frame takes the place of the vanilla root, so the framing below is applied relative
        // to the captured sign place.
        frame.transform.localPosition = marker.xform.position.ToVector();
        frame.transform.localRotation = marker.xform.rotation.ToQuaternion();
        frame.transform.localScale = marker.xform.scale.ToVector();
        frame.layer = LayerMask.NameToLayer("piece");

        var copy = UnityEngine.Object.Instantiate(canvas.gameObject, frame.transform, false);
        copy.name = "EP_NameplateCanvas";

        // The first three columns are the scaled axes. Their lengths give the scale and their
        // directions the rotation, so the scale read this way is never negative.
        var ex = framing.GetColumn(0);
        var ey = framing.GetColumn(1);
        var ez = framing.GetColumn(2);
        copy.transform.localPosition = framing.GetColumn(3);
        copy.transform.localRotation = Quaternion.LookRotation(ez, ey);
        copy.transform.localScale = new Vector3(ex.magnitude, ey.magnitude, ez.magnitude);

        var found = path.Length == 0 ? copy.transform : copy.transform.Find(path);
        var tmp = found != null ? found.GetComponent<TextMeshProUGUI>() : null;
        if (tmp == null)
        {
            problems.Add("nameplate: the copied text widget was not found at '" + path + "'");
        }

        return tmp;
    }

    /// <summary>
    /// Copies the place effect of the vanilla piece and the hit, switch and destroyed
    /// effects of its WearNTear.
    /// </summary>
    public static void CopyEffects(GameObject root, BakedPrefab data, Func<string, GameObject> lookup, List<string> problems)
    {
        if (string.IsNullOrEmpty(data.effectsFrom))
        {
            return;
        }

        var vanilla = lookup(data.effectsFrom);
        if (vanilla == null)
        {
            problems.Add("effects: vanilla piece '" + data.effectsFrom + "' not found");
            return;
        }

        CopyField(vanilla.GetComponent<Piece>(), root.GetComponent<Piece>(), "m_placeEffect", problems);

        var source = vanilla.GetComponent<WearNTear>();
        var dest = root.GetComponent<WearNTear>();
        CopyField(source, dest, "m_hitEffect", problems);
        CopyField(source, dest, "m_switchEffect", problems);
        CopyField(source, dest, "m_destroyedEffect", problems);
    }

    private static void CopyField(object source, object target, string field, List<string> problems)
    {
        // Each missing component is reported once per field, so a vanilla piece without a
        // WearNTear gives three lines.
        if (source == null || target == null)
        {
            problems.Add("effects: no component to copy " + field);
            return;
        }

        var info = source.GetType().GetField(field, System.Reflection.BindingFlags.Public |
                                                    System.Reflection.BindingFlags.NonPublic |
                                                    System.Reflection.BindingFlags.Instance);
        if (info == null)
        {
            problems.Add("effects: field " + field + " not found");
            return;
        }

        try
        {
            info.SetValue(target, info.GetValue(source));
        }
        catch (Exception e)
        {
            problems.Add("effects: could not copy " + field + ": " + e.Message);
        }
    }

    public static Quaternion IconRotation(BakedPrefab data)
    {
        var pitch = data.icon != null ? data.icon.pitch : 18f;
        var yaw = data.icon != null ? data.icon.yaw : -18f;

        // The yaw turn is applied first, then the pitch. Without icon data, this is Euler(18, 0,
        // 0) * Euler(0, 162, 0).
        return Quaternion.Euler(pitch, 0f, 0f) * Quaternion.Euler(0f, 180f + yaw, 0f);
    }

    public static BakedPrefab Load(string json)
    {
        // Malformed JSON throws here, and nothing is caught.
        return JsonConvert.DeserializeObject<BakedPrefab>(json);
    }

    /// <summary>Adds mesh children and collider GameObjects. Returns a one-line summary.</summary>
    public static string Fill(GameObject root, BakedPrefab data, Func<string, GameObject> lookup, List<string> problems)
    {
        var pieceLayer = LayerMask.NameToLayer("piece");
        var meshCount = 0;
        var colliderCount = 0;

        // Empty lists are written back onto data, so the later steps and the summary see counts of
        // zero instead of null.
        data.parts ??= new List<BakedPart>();
        data.colliders ??= new List<BakedCollider>();
        data.snapPoints ??= new List<BakedV3>();

        for (var i = 0; i < data.parts.Count; i++)
        {
            var part = data.parts[i];
            Mesh mesh = null;
            Material[] materials = null;

            var source = FindSource(lookup, part.sourcePrefab, part.sourcePath);
            if (source != null)
            {
                var filter = source.GetComponent<MeshFilter>();
                var renderer = source.GetComponent<MeshRenderer>();
                var skinned = source.GetComponent<SkinnedMeshRenderer>();
                // A MeshFilter with a MeshRenderer is taken before a SkinnedMeshRenderer on the
                // same object.
                if (filter != null && renderer != null)
                {
                    mesh = filter.sharedMesh;
                    materials = renderer.sharedMaterials;
                }
                else if (skinned != null)
                {
                    // Drawn in its rest pose, since a plain MeshFilter cannot bind bones
                    mesh = skinned.sharedMesh;
                    materials = skinned.sharedMaterials;
                }
            }

            if (mesh == null)
            {
                problems.Add("part " + i + ": no mesh at " + part.sourcePrefab + "/" + part.sourcePath);
                continue;
            }

            // A different mesh name is only reported; the part is still built with the mesh that
            // was found.
            if (!string.IsNullOrEmpty(part.mesh) && mesh.name != part.mesh)
            {
                problems.Add("part " + i + ": mesh is '" + mesh.name + "', capture had '" + part.mesh + "'");
            }

            // A group takes precedence over the look state, so a grouped part never goes into a
            // look group.
            var parent = !string.IsNullOrEmpty(part.group)
                ? GroupChild(root, part.group, pieceLayer)
                : LookGroup(root, part.state, pieceLayer);
            var child = NewChild(parent, "EP_Part_" + i + "_" + part.sourcePrefab, part.xform, LayerOf(part.layer, pieceLayer));

            var filterOut = child.AddComponent<MeshFilter>();
            filterOut.sharedMesh = mesh;

            var rendererOut = child.AddComponent<MeshRenderer>();
            rendererOut.sharedMaterials = materials;
            // An unknown or missing name leaves Unity's default shadow casting.
            if (Enum.TryParse(part.shadowCasting, out UnityEngine.Rendering.ShadowCastingMode shadows))
            {
                rendererOut.shadowCastingMode = shadows;
            }

            rendererOut.receiveShadows = part.receiveShadows;
            meshCount++;
        }

        for (var i = 0; i < data.colliders.Count; i++)
        {
            var c = data.colliders[i];
            var parent = !string.IsNullOrEmpty(c.group)
                ? GroupChild(root, c.group, pieceLayer)
                : root;
            var child = NewChild(parent, "EP_Collider_" + i, c.xform, LayerOf(c.layer, pieceLayer));

            var made = true;
            switch (c.type)
            {
                case "BoxCollider":
                    var box = child.AddComponent<BoxCollider>();
                    box.center = c.center.ToVector();
                    box.size = c.size.ToVector();
                    box.isTrigger = c.isTrigger;
                    break;
                case "SphereCollider":
                    var sphere = child.AddComponent<SphereCollider>();
                    sphere.center = c.center.ToVector();
                    sphere.radius = c.radius;
                    sphere.isTrigger = c.isTrigger;
                    break;
                case "CapsuleCollider":
                    var capsule = child.AddComponent<CapsuleCollider>();
                    capsule.center = c.center.ToVector();
                    capsule.radius = c.radius;
                    capsule.height = c.height;
                    capsule.direction = c.direction;
                    capsule.isTrigger = c.isTrigger;
                    break;
                case "MeshCollider":
                    var fromPart = FindSource(lookup, c.sourcePrefab, c.sourcePath);
                    var source = fromPart != null ? fromPart.GetComponent<MeshCollider>() : null;
                    if (source == null || source.sharedMesh == null)
                    {
                        made = false;
                        break;
                    }

                    var mine = child.AddComponent<MeshCollider>();
                    mine.sharedMesh = source.sharedMesh;
                    mine.convex = c.convex;
                    mine.isTrigger = c.isTrigger;
                    break;
                default:
                    made = false;
                    break;
            }

            if (!made)
            {
                problems.Add("collider " + i + " (" + c.type + "): not built");
                // The half-built child is removed at once so no empty collider object stays under
                // the root. Later colliders keep their file index in their names.
                UnityEngine.Object.DestroyImmediate(child);
                continue;
            }

            colliderCount++;
        }

        foreach (var point in data.snapPoints)
        {
            var snap = new GameObject("EP_snappoint");
            snap.transform.SetParent(root.transform, false);
            snap.transform.localPosition = point.ToVector();
            snap.tag = "snappoint";
            snap.SetActive(false);
        }

        // For example, "Shelf: 3/4 meshes, 2/2 colliders, 5 snap points". The first number of each
        // pair counts what was built, the second what the file held.
        return data.name + ": " + meshCount + "/" + data.parts.Count + " meshes, " +
               colliderCount + "/" + data.colliders.Count + " colliders, " + data.snapPoints.Count + " snap points";
    }

    private static Transform FindSource(Func<string, GameObject> lookup, string prefab, string path)
    {
        var source = lookup(prefab);
        if (source == null)
        {
            return null;
        }

        // An empty path means the prefab root itself.
        if (string.IsNullOrEmpty(path))
        {
            return source.transform;
        }

        // Relative path from the prefab root, '/' separated
        return source.transform.Find(path);
    }

    private static GameObject GroupChild(GameObject root, string name, int layer)
    {
        // Transform.Find with a plain name looks only at direct children. Reusing a child found
        // this way lets parts, colliders, signs and stands with the same group share it.
        var existing = root.transform.Find(name);
        if (existing != null)
        {
            return existing.gameObject;
        }

        var child = new GameObject(name);
        child.transform.SetParent(root.transform, false);
        child.layer = layer;
        return child;
    }

    // EP_New is the state the ghost is born in, so it stays on and the other two are
    // hidden until something switches to them. A part without a known state goes on
    // the root itself.
    private static GameObject LookGroup(GameObject root, string state, int layer)
    {
        // States are matched exactly and in lower case. Any other value, including null, falls to
        // the root.
        var name = state == "new" ? "EP_New" : state == "worn" ? "EP_Worn" : state == "broken" ? "EP_Broken" : null;
        if (name == null)
        {
            return root;
        }

        var existing = root.transform.Find(name);
        if (existing != null)
        {
            return existing.gameObject;
        }

        var child = new GameObject(name);
        child.transform.SetParent(root.transform, false);
        child.layer = layer;
        child.SetActive(state == "new");
        return child;
    }

    private static GameObject NewChild(GameObject root, string name, BakedXform x, int layer)
    {
        var child = new GameObject(name);
        child.transform.SetParent(root.transform, false);
        child.transform.localPosition = x.position.ToVector();
        child.transform.localRotation = x.rotation.ToQuaternion();
        child.transform.localScale = x.scale.ToVector();
        child.layer = layer;
        return child;
    }

    private static int LayerOf(string name, int fallback)
    {
        // NameToLayer gives -1 for a name the project lacks, which falls back as well.
        var id = string.IsNullOrEmpty(name) ? -1 : LayerMask.NameToLayer(name);
        return id < 0 ? fallback : id;
    }
}
