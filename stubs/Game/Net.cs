// Stand-in for the game's network layer, played single player: ZDO (a networked object's saved data),
// ZNetView (always owner, RPCs run locally), ZNetScene (the prefab registry, and the loading and
// unloading of placed objects), plus ZLog, ZInput and the stable string hash.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same number on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new();
    private readonly Dictionary<int, string> m_strings = new();

    // The prefab and pose the object is created from again when its area loads.
    internal string m_prefab;
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;

    /// <summary>Counts every change to the data.</summary>
    public uint DataRevision { get; private set; }

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, int value)
    {
        if (m_ints.TryGetValue(hash, out int old) && old == value) return;
        m_ints[hash] = value;
        DataRevision++;
    }

    public void Set(int hash, string value)
    {
        if (m_strings.TryGetValue(hash, out string old) && old == value) return;
        m_strings[hash] = value;
        DataRevision++;
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while the game makes an object that must not join the world, such as a placement ghost.</summary>
    public static bool m_forceDisableInit;

    // The saved data of an object being created again.
    internal static ZDO m_initZDO;

    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new();

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = m_initZDO ?? new ZDO();
        m_initZDO = null;
        m_zdo.m_prefab = name.Replace("(Clone)", "");
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid();

    // Single player: this client owns everything already.
    public void ClaimOwnership() { }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate f))
            f.DynamicInvoke(new object[] { 0L }.Concat(parameters).ToArray());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new();

    private void Awake()
    {
        instance = this;
        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    /// <summary>Stand-in for the area around a placed object unloading: the object goes, its ZDO stays.</summary>
    public ZDO Unload(GameObject go)
    {
        ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
        zdo.m_position = go.transform.position;
        zdo.m_rotation = go.transform.rotation;
        DestroyImmediate(go);
        return zdo;
    }

    /// <summary>Stand-in for the area loading again: the object is made anew from its ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        return Instantiate(GetPrefab(zdo.m_prefab), zdo.m_position, zdo.m_rotation);
    }
}

public static class ZLog
{
    public static void LogWarning(object o) => Console.WriteLine("Warning: " + o);
}

// No gamepad is attached here.
public static class ZInput
{
    public static bool IsGamepadActive() => false;
    public static bool IsNonClassicFunctionality() => false;
}
