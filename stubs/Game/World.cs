// Stand-in for the game itself starting a world: its vanilla prefabs (the short list the layouts copy
// from, named as in the game), the item registry, the text box, the local player, and the prefab
// registry, which is handed back asleep so the host can let it wake after the mod loader has run.
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;

/// <summary>
/// Builds a small game world in code and hands back its prefab registry asleep. Start resets the
/// engine, clears the prefab list and the loaded plug-ins, and loads Jotunn before anything else.
/// It then builds the items, furniture, hammer table and player prefabs under an inactive holder,
/// so none of their components wake; each gets a ZNetView and joins Prefabs. ObjectDB is created
/// inactive, filled with the items and only then switched on. Next it spawns the local player and
/// gives it the hammer table. The ZNetScene comes back inactive with every prefab listed, so its
/// Awake, which tells Jotunn's PrefabManager the vanilla prefabs exist, runs only when the caller
/// activates it after loading its own plug-ins.
/// </summary>
public static class World
{
    private static Transform _holder;
    private static readonly List<GameObject> Prefabs = new();

    /// <summary>A fresh world with Jotunn loaded; returns the prefab registry, not yet awake.</summary>
    public static ZNetScene Start()
    {
        Engine.Reset();
        Prefabs.Clear();
        Chainloader.PluginInfos.Clear();
        Chainloader.LoadPlugin(typeof(Jotunn.Main));

        var holder = new GameObject("_VanillaPrefabs");
        holder.SetActive(false);
        _holder = holder.transform;
        GameObject marker = Model(new GameObject("placemarker"), "placemarker", new Vector3(0.2f, 0.01f, 0.4f));
        marker.transform.SetParent(_holder, false);
        var items = new List<GameObject>
        {
            Item("Stone", "$item_stone", 50, new Vector3(0.3f, 0.25f, 0.3f)),
            Item("Coal", "$item_coal", 50, new Vector3(0.2f, 0.2f, 0.2f)),
            Item("CopperOre", "$item_copperore", 30, new Vector3(0.3f, 0.3f, 0.3f)),
            Item("Wood", "$item_wood", 50, new Vector3(1.2f, 0.3f, 0.3f)),
            Item("FineWood", "$item_finewood", 50, new Vector3(1.2f, 0.25f, 0.25f)),
            Item("RoundLog", "$item_roundlog", 50, new Vector3(1.2f, 0.35f, 0.35f)),
            Weapon("SwordIron", "$item_sword_iron", ItemDrop.ItemType.OneHandedWeapon, 2),
            Weapon("Bow", "$item_bow", ItemDrop.ItemType.Bow, 1),
        };
        Chest();
        Stand("itemstand", "$piece_itemstand", ItemStand.Orientation.Vertical);
        Stand("itemstandh", "$piece_itemstandh", ItemStand.Orientation.Standing);
        WoodDoor();
        SignPrefab();
        ArmorStandPrefab();
        Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        Prefab("Player").AddComponent<Player>().m_placeMarker = marker;

        Scene("_GameMain", typeof(Game));
        Scene("_TextInput", typeof(TextInput));
        var db = Scene("_ObjectDB", typeof(ObjectDB), false).GetComponent<ObjectDB>();
        db.m_items.AddRange(items);
        db.gameObject.SetActive(true);

        Player player = UnityEngine.Object.Instantiate(Prefabs.Find(p => p.name == "Player")).GetComponent<Player>();
        player.m_buildPieces = Prefabs.Find(p => p.name == "_HammerPieceTable").GetComponent<PieceTable>();
        Player.m_localPlayer = player;

        var scene = Scene("_ZNetScene", typeof(ZNetScene), false).GetComponent<ZNetScene>();
        scene.m_prefabs.AddRange(Prefabs);
        return scene;
    }

    private static GameObject Scene(string name, Type component, bool active = true)
    {
        var go = new GameObject(name);
        go.SetActive(active);
        go.AddComponent(component);
        return go;
    }

    private static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder, false);
        go.AddComponent<ZNetView>();
        foreach (Type t in components) go.AddComponent(t);
        Prefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = position;
        return go;
    }

    private static GameObject Model(GameObject go, string mesh, Vector3 size)
    {
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh, bounds = new Bounds(Vector3.zero, size) };
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material { name = mesh + "_mat" } };
        return go;
    }

    private static BoxCollider Box(GameObject go, Vector3 center, Vector3 size)
    {
        var box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return box;
    }

    private static GameObject Item(string name, string token, int maxStack, Vector3 size)
    {
        GameObject go = Prefab(name, typeof(ItemDrop), typeof(Rigidbody));
        go.layer = LayerMask.NameToLayer("item");
        ItemDrop.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = token;
        shared.m_maxStackSize = maxStack;
        Model(Child(go, "model", Vector3.zero), name.ToLowerInvariant(), size);
        return go;
    }

    private static GameObject Weapon(string name, string token, ItemDrop.ItemType type, int orientations)
    {
        GameObject go = Item(name, token, 1, new Vector3(0.1f, 1.1f, 0.2f));
        ItemDrop.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_itemType = type;
        for (int i = 0; i < orientations; i++)
            shared.m_itemStandOffsets.Add(new ItemStand.OrientationSettings { m_rotation = new Vector3(0f, 0f, 90f * i) });
        Model(Child(Child(go, "attach", Vector3.zero), "visual", new Vector3(0f, 0.4f, 0f)), name.ToLowerInvariant() + "_attach", new Vector3(0.1f, 1.1f, 0.2f));
        return go;
    }

    private static GameObject Piece(string name, string token)
    {
        GameObject go = Prefab(name, typeof(Piece), typeof(WearNTear));
        go.layer = LayerMask.NameToLayer("piece");
        go.GetComponent<Piece>().m_name = token;
        return go;
    }

    private static void Chest()
    {
        GameObject go = Piece("piece_chest_wood", "$piece_chest_wood");
        var container = go.AddComponent<Container>();
        container.m_name = "$piece_chest_wood";
        container.m_width = 5;
        container.m_height = 2;
        var wear = go.GetComponent<WearNTear>();
        wear.m_new = Child(go, "New", Vector3.zero);
        wear.m_worn = Child(go, "Worn", Vector3.zero);
        wear.m_broken = Child(go, "Broken", Vector3.zero);
        wear.m_worn.SetActive(false);
        wear.m_broken.SetActive(false);
        Model(Child(wear.m_new, "high", new Vector3(0f, 0.4f, 0f)), "chest_wood", new Vector3(1.6f, 0.8f, 0.9f));
        Model(Child(wear.m_new, "lid", new Vector3(0f, 0.85f, 0f)), "chest_wood_lid", new Vector3(1.6f, 0.1f, 0.9f));
        Model(Child(wear.m_worn, "high", new Vector3(0f, 0.4f, 0f)), "chest_wood_worn", new Vector3(1.6f, 0.8f, 0.9f));
        Box(Child(go, "collider", Vector3.zero), new Vector3(0f, 0.45f, 0f), new Vector3(1.6f, 0.9f, 0.9f));
    }

    private static void Stand(string name, string token, ItemStand.Orientation orientation)
    {
        GameObject go = Piece(name, token);
        var stand = go.AddComponent<ItemStand>();
        stand.m_name = token;
        stand.m_orientationType = orientation;
        stand.m_supportedTypes.AddRange(new[]
        {
            ItemDrop.ItemType.OneHandedWeapon, ItemDrop.ItemType.TwoHandedWeapon, ItemDrop.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemType.Bow, ItemDrop.ItemType.Shield, ItemDrop.ItemType.Helmet, ItemDrop.ItemType.Trophy, ItemDrop.ItemType.Tool
        });
        Box(Model(Child(go, "model", Vector3.zero), name, new Vector3(0.5f, 0.5f, 0.1f)), Vector3.zero, new Vector3(0.5f, 0.5f, 0.1f));
        Child(go, "attach", new Vector3(0f, 0f, 0.1f));
        stand.m_dropSpawnPoint = Child(go, "dropspawn", new Vector3(0f, 0f, 0.5f)).transform;
    }

    private static void WoodDoor()
    {
        GameObject go = Piece("wood_door", "$piece_wooddoor");
        var door = go.AddComponent<Door>();
        door.m_name = "$piece_wooddoor";
        go.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "door" };
        Box(Model(Child(go, "door", new Vector3(0f, 1f, 0f)), "wood_door", new Vector3(1f, 2f, 0.1f)), Vector3.zero, new Vector3(1f, 2f, 0.1f));
        GameObject snap = Child(go, "snappoint", Vector3.zero);
        snap.tag = "snappoint";
    }

    private static void SignPrefab()
    {
        GameObject go = Piece("sign", "$piece_sign");
        Model(Child(go, "New", Vector3.zero), "sign", new Vector3(1f, 0.5f, 0.05f));
        GameObject canvas = Child(go, "Canvas", new Vector3(0f, 0f, 0.03f));
        canvas.transform.localScale = Vector3.one * 0.01f;
        canvas.AddComponent<Canvas>();
        go.AddComponent<Sign>().m_textWidget = Child(canvas, "Text", Vector3.zero).AddComponent<TextMeshProUGUI>();
    }

    private static void ArmorStandPrefab()
    {
        GameObject go = Piece("ArmorStand", "$piece_armorstand");
        go.AddComponent<ArmorStand>();
        Box(Model(Child(go, "stand", Vector3.zero), "armorstand", new Vector3(0.8f, 1.9f, 0.5f)), new Vector3(0f, 0.95f, 0f), new Vector3(0.8f, 1.9f, 0.5f));
        Child(go, "pose", Vector3.zero).AddComponent<VisEquipment>();
    }
}
