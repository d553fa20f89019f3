// Stand-in for Unity's player loop, which the real engine runs by itself: Engine.Step(seconds) runs one
// step (pending Start calls, the Invoke clock, then pending Destroy calls). Also holds Instantiate's
// tree copy and the Awake / Start / OnDestroy life cycle. Reset clears the world between runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the life cycle and timing the plug-in relies on. Awaken runs Awake and queues the
    /// component for Start. Step runs pending Starts, then every Invoke call due by the step's end
    /// in due-time order, with new Starts after each call, and it flushes Destroy requests at both
    /// ends of the step. Clone copies a tree with its serialized fields, remaps references inside
    /// the copy, then wakes it.
    /// </summary>
    public static class Engine
    {
        private sealed class Call
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Rate;
            public long Order;
        }

        internal static readonly List<GameObject> Objects = new();
        private static readonly List<Call> Calls = new();
        private static readonly List<MonoBehaviour> PendingStart = new();
        private static readonly List<Object> PendingDestroy = new();
        private static long _order;

        // Runs on across Reset, as the game's clock would for a new world.
        internal static float Now { get; private set; }

        /// <summary>Runs one engine step of the given length.</summary>
        public static void Step(float seconds)
        {
            float end = Now + seconds;
            FlushDestroy();
            RunStarts();
            while (true)
            {
                Call next = Calls.Where(c => c.Due <= end).OrderBy(c => c.Due).ThenBy(c => c.Order).FirstOrDefault();
                if (next == null) break;
                Now = Math.Max(Now, next.Due);
                if (next.Rate > 0f) { next.Due += next.Rate; next.Order = _order++; }
                else Calls.Remove(next);
                if (next.Target == null) { Calls.Remove(next); continue; }
                Run(next.Target, next.Method);
                RunStarts();
            }
            Now = end;
            FlushDestroy();
        }

        /// <summary>Destroys every object at once and drops all pending calls.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToArray())
                if (go != null && go.transform.parent == null) DestroyNow(go);
            Objects.Clear();
            Calls.Clear();
            PendingStart.Clear();
            PendingDestroy.Clear();
        }

        internal static void Schedule(MonoBehaviour target, string method, float delay, float rate) =>
            Calls.Add(new Call { Target = target, Method = method, Due = Now + delay, Rate = rate, Order = _order++ });

        internal static void Cancel(MonoBehaviour target, string method) =>
            Calls.RemoveAll(c => ReferenceEquals(c.Target, target) && c.Method == method);

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in PendingStart.ToArray())
            {
                if (mb == null) { PendingStart.Remove(mb); continue; }
                if (!mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                PendingStart.Remove(mb);
                mb.m_started = true;
                Run(mb, "Start");
            }
        }

        // Awake for every component of the active objects in this tree that has not woken yet.
        internal static void Wake(GameObject root)
        {
            if (!root.activeInHierarchy) return;
            foreach (Component c in root.m_components.ToArray()) Awaken(c);
            foreach (Transform child in root.transform.m_children.ToArray()) Wake(child.gameObject);
        }

        internal static void Awaken(Component c)
        {
            if (c is not MonoBehaviour mb || mb.m_awoken || mb.m_destroyed) return;
            mb.m_awoken = true;
            PendingStart.Add(mb);
            // Unity follows Awake with OnEnable on an enabled component and calls OnDisable before
            // OnDestroy; this stub calls neither.
            Run(mb, "Awake");
        }

        private static void Run(object target, string method)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                // Unity runs a Start that returns IEnumerator as a coroutine; here the returned
                // iterator is dropped, so the body of such a method never runs.
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e)
                {
                    // Unity logs an exception from a message and goes on.
                    Console.WriteLine("Exception in " + target.GetType().Name + "." + method + ": " + e.InnerException);
                }
                return;
            }
        }

        internal static void DestroyLater(Object obj)
        {
            if (obj != null && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        private static void FlushDestroy()
        {
            while (PendingDestroy.Count > 0)
            {
                Object o = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                var all = new List<GameObject>();
                Collect(go, all);
                foreach (GameObject g in all)
                    foreach (Component c in g.m_components.ToArray())
                        if (c is MonoBehaviour mb && mb.m_awoken) Run(mb, "OnDestroy");
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_parent = null;
                foreach (GameObject g in all)
                {
                    g.m_destroyed = true;
                    foreach (Component c in g.m_components) c.m_destroyed = true;
                    Objects.Remove(g);
                }
            }
            else if (obj is Component c && c is not Transform)
            {
                if (c is MonoBehaviour mb && mb.m_awoken) Run(mb, "OnDestroy");
                c.gameObject.m_components.Remove(c);
                c.m_destroyed = true;
            }
            else obj.m_destroyed = true;
        }

        private static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform t in go.transform.m_children) Collect(t.gameObject, all);
        }

        // --- Instantiate ---------------------------------------------------------------------

        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose) where T : Object
        {
            GameObject source = original is Component oc ? oc.gameObject : original as GameObject;
            if (source == null) throw new ArgumentException("Instantiate takes a GameObject or a Component");
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject copy = CloneTree(source, map, pairs);
            copy.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, from.GetType(), map);

            Transform t = copy.transform;
            t.m_parent = parent;
            parent?.m_children.Add(t);
            if (pose.HasValue)
            {
                t.position = pose.Value.Item1;
                t.rotation = pose.Value.Item2;
            }
            else if (worldPositionStays)
            {
                t.position = source.transform.position;
                t.rotation = source.transform.rotation;
            }
            Wake(copy);
            return original is Component ? (T)map[original] : (T)(Object)copy;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            copy.SetActiveRaw(src.activeSelf);
            Transform ts = src.transform, tc = copy.transform;
            tc.m_localPosition = ts.m_localPosition;
            tc.m_localRotation = ts.m_localRotation;
            tc.m_localScale = ts.m_localScale;
            map[src] = copy;
            map[ts] = tc;
            foreach (Component c in src.m_components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_gameObject = copy;
                copy.m_components.Add(cc);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            foreach (Transform child in ts.m_children)
            {
                GameObject cg = CloneTree(child.gameObject, map, pairs);
                cg.transform.m_parent = tc;
                tc.m_children.Add(cg.transform);
            }
            return copy;
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new();

        // The fields Unity serializes: public or [SerializeField], not static, readonly or [NonSerialized].
        private static FieldInfo[] Serialized(Type type)
        {
            if (FieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsNotSerialized && CanSerialize(f.FieldType))
                        list.Add(f);
            return FieldCache[type] = list.ToArray();
        }

        private static bool CanSerialize(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // Unity skips fields whose type is a multidimensional array or an array or list of
            // arrays or lists; this recursion accepts them.
            if (t.IsArray) return CanSerialize(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return CanSerialize(t.GetGenericArguments()[0]);
            return t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly
                   && !typeof(Delegate).IsAssignableFrom(t);
        }

        private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Serialized(type)) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                // A null array, list or serializable class stays null in the copy. Unity's
                // serializer cannot hold null for these and gives the copy an empty array or list
                // or a new default instance.
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object c) ? c : o;
                case string:
                    return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList list:
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in list) copy.Add(CopyValue(e, map));
                    return copy;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            // A serializable class or struct: a new value with its own fields copied.
            object made = t.IsValueType ? v : Activator.CreateInstance(t, true);
            CopyFields(v, made, t, map);
            return made;
        }
    }
}
