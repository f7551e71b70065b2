// Stand-in for Unity's core object model (UnityEngine: Object, GameObject, Component, Transform,
// RectTransform, MonoBehaviour, Time, Screen, Cursor, Random, Resources): a scene of game objects
// per player, Unity messages sent by reflection, and objects that compare equal to null once
// destroyed.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

[Flags]
public enum HideFlags { DontSave = 52, HideAndDontSave = 61 }

public class Object
{
    internal bool m_destroyed;
    private string m_name = "";
    public HideFlags hideFlags;

    public Object() { Scene.Objects.Add(this); }

    public virtual string name { get => m_name; set => m_name = value ?? ""; }

    private static bool Dead(Object o) => (object)o == null || o.m_destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    // Destroyed at once rather than at the end of the frame.
    public static void Destroy(Object o)
    {
        if (Dead(o)) return;
        o.OnDestroyed();
    }

    internal virtual void OnDestroyed()
    {
        m_destroyed = true;
        Scene.Objects.Remove(this);
    }

    public static T Instantiate<T>(T original) where T : Object
    {
        // Copies only this object's own fields, so a copied GameObject shares its component list
        // and children and keeps the same name. Unity clones the whole hierarchy and adds a
        // "(Clone)" suffix to the copy's name.
        Object copy = original.Copy();
        Scene.Objects.Add(copy);
        return (T)copy;
    }

    internal virtual Object Copy() => (Object)MemberwiseClone();
}

public class ScriptableObject : Object { }

public sealed class GameObject : Object
{
    internal readonly List<Component> m_components = new List<Component>();
    private bool m_active = true;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Transform t = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
        t.m_gameObject = this;
        m_components.Add(t);
        Scene.Roots.Add(this);
        foreach (Type c in components)
            if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
    }

    public Transform transform => (Transform)m_components[0];
    public bool activeSelf => m_active;
    public bool activeInHierarchy => m_active && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        m_active = value;
        // Only Awake is sent here. Unity also sends OnEnable on activation and OnDisable on
        // deactivation.
        if (activeInHierarchy) Scene.Wake(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        if (type == typeof(RectTransform)) return EnsureRect();
        Component c = (Component)Activator.CreateInstance(type);
        c.m_gameObject = this;
        m_components.Add(c);
        c.OnAttached();
        if (activeInHierarchy) Scene.Wake(this);
        return c;
    }

    // UI components need a RectTransform; a plain Transform is swapped for one in place.
    internal RectTransform EnsureRect()
    {
        Transform old = transform;
        if (old is RectTransform rt) return rt;
        rt = new RectTransform { m_gameObject = this, m_parent = old.m_parent, m_localRotation = old.m_localRotation, m_localScale = old.m_localScale };
        rt.m_children.AddRange(old.m_children);
        foreach (Transform c in rt.m_children) c.m_parent = rt;
        if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
        m_components[0] = rt;
        rt.anchoredPosition = old.m_localPosition;
        Scene.Objects.Remove(old);
        return rt;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in m_components)
            if (c is T t && !c.m_destroyed) return t;
        return default(T);
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        List<T> list = new List<T>();
        Collect(transform, includeInactive, list);
        return list.ToArray();
    }

    private static void Collect<T>(Transform t, bool inactive, List<T> list)
    {
        if (!inactive && !t.gameObject.activeInHierarchy) return;
        foreach (Component c in t.gameObject.m_components)
            if (c is T x && !c.m_destroyed) list.Add(x);
        foreach (Transform child in t.m_children) Collect(child, inactive, list);
    }

    internal override void OnDestroyed()
    {
        foreach (Transform child in transform.m_children.ToArray()) Destroy(child.gameObject);
        // Components are only flagged destroyed and get no OnDisable or OnDestroy message, unlike
        // Unity, which sends OnDestroy to behaviours.
        foreach (Component c in m_components.ToArray()) c.OnDestroyed();
        if (transform.m_parent != null) transform.m_parent.m_children.Remove(transform);
        Scene.Roots.Remove(this);
        base.OnDestroyed();
    }
}

public class Component : Object
{
    internal GameObject m_gameObject;
    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject.transform;
    public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    internal virtual void OnAttached() { }

    internal override void OnDestroyed()
    {
        base.OnDestroyed();
        // A destroyed Transform stays in the component list and is only flagged. Unity refuses to
        // destroy a Transform and logs an error instead.
        if (m_gameObject != null && !(this is Transform)) m_gameObject.m_components.Remove(this);
    }
}

public class Behaviour : Component
{
    /// <summary>
    /// A plain field, so switching it sends no OnEnable or OnDisable, unlike Unity's property.
    /// </summary>
    public bool enabled = true;
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool m_awake;
}

public class Transform : Component
{
    internal Transform m_parent;
    internal readonly List<Transform> m_children = new List<Transform>();
    internal Vector3 m_localPosition;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = Vector3.one;

    public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
    public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
    public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
    public Quaternion rotation
    {
        get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }
    public Vector3 position
    {
        get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
        set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
    }
    public Vector3 forward => rotation * Vector3.forward;
    public Transform parent => m_parent;
    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];

    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 d = Quaternion.Inverse(rotation) * (p - position);
        Vector3 s = lossyScale;
        return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
    }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 world = position;
        Quaternion worldRot = rotation;
        if (m_parent != null) m_parent.m_children.Remove(this);
        else Scene.Roots.Remove(gameObject);
        m_parent = p;
        if (p != null) p.m_children.Add(this);
        else Scene.Roots.Add(gameObject);
        if (worldPositionStays) { position = world; rotation = worldRot; }
        if (gameObject.activeInHierarchy) Scene.Wake(gameObject);
    }

    public bool IsChildOf(Transform p)
    {
        for (Transform t = this; t != null; t = t.m_parent)
            if (t == p) return true;
        return false;
    }

    public void SetAsLastSibling()
    {
        List<Transform> list = m_parent != null ? m_parent.m_children : null;
        if (list == null) { Scene.Roots.Remove(gameObject); Scene.Roots.Add(gameObject); return; }
        list.Remove(this);
        list.Add(this);
    }

    // The path of names from the root, as the host prints it.
    internal string Path => m_parent == null ? name : m_parent.Path + "/" + name;
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
    public Vector2 pivot = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta = new Vector2(100f, 100f);
    public Vector2 anchoredPosition;
    private float m_z;

    private Rect ParentRect => m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

    // Local to the pivot, as in Unity.
    public Rect rect
    {
        get
        {
            Rect pr = ParentRect;
            Vector2 size = Vector2.Scale(pr.size, anchorMax - anchorMin) + sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    public override Vector3 localPosition
    {
        get
        {
            if (!(m_parent is RectTransform)) return new Vector3(anchoredPosition.x, anchoredPosition.y, m_z);
            Rect pr = ParentRect;
            Vector2 at = pr.min + Vector2.Scale(pr.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            return new Vector3(at.x + anchoredPosition.x, at.y + anchoredPosition.y, m_z);
        }
        set
        {
            Vector3 now = localPosition;
            anchoredPosition += new Vector2(value.x - now.x, value.y - now.y);
            m_z = value.z;
        }
    }

    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            Vector2 d = value - offsetMin;
            sizeDelta -= d;
            anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            Vector2 d = value - offsetMax;
            sizeDelta += d;
            anchoredPosition += Vector2.Scale(d, pivot);
        }
    }

    // Bottom left, top left, top right, bottom right.
    public void GetWorldCorners(Vector3[] corners)
    {
        Rect r = rect;
        corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
        corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
        corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
        corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
    }

    // Screen pixels, y from the bottom.
    internal Rect ScreenRect()
    {
        Vector3[] c = new Vector3[4];
        GetWorldCorners(c);
        return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
    }
}

// Every object of one player's game, the scene roots, and the Unity messages.
internal static class Scene
{
    internal static readonly HashSet<Object> Objects = new HashSet<Object>();
    internal static readonly List<GameObject> Roots = new List<GameObject>();
    private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> Messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
    internal static Action<string> Error = s => { };

    private static MethodInfo Find(Type t, string message)
    {
        Dictionary<string, MethodInfo> byName;
        if (!Messages.TryGetValue(t, out byName)) Messages[t] = byName = new Dictionary<string, MethodInfo>();
        MethodInfo m;
        if (byName.TryGetValue(message, out m)) return m;
        // Private ones too, in the class or any of its bases.
        for (Type x = t; x != null && x != typeof(MonoBehaviour) && m == null; x = x.BaseType)
            m = x.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        byName[message] = m;
        return m;
    }

    internal static void Send(MonoBehaviour b, string message)
    {
        MethodInfo m = Find(b.GetType(), message);
        if (m == null) return;
        try { m.Invoke(b, null); }
        catch (TargetInvocationException e) { Error(b.GetType().Name + "." + message + ": " + e.InnerException); }
    }

    // Awake, once, for every behaviour of an object that is now active.
    internal static void Wake(GameObject go)
    {
        if (!go.activeInHierarchy) return;
        foreach (Component c in go.m_components.ToArray())
            if (c is MonoBehaviour b && !b.m_awake && !b.m_destroyed) { b.m_awake = true; Send(b, "Awake"); }
        foreach (Transform child in go.transform.m_children.ToArray()) Wake(child.gameObject);
    }

    // Active, enabled behaviours in hierarchy order.
    internal static List<MonoBehaviour> Behaviours()
    {
        List<MonoBehaviour> list = new List<MonoBehaviour>();
        foreach (GameObject go in Roots.ToArray())
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(false))
                if (b.enabled) list.Add(b);
        return list;
    }

    internal static void Broadcast(string message)
    {
        foreach (MonoBehaviour b in Behaviours())
            if (!b.m_destroyed && b.isActiveAndEnabled) Send(b, message);
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float deltaTime { get; internal set; }

    internal static void Step(float dt)
    {
        deltaTime = dt;
        // Scaled and unscaled time advance by the same amount, so this matches Unity only while
        // Time.timeScale is 1.
        time += dt;
        unscaledTime += dt;
    }
}

public static class Screen
{
    /// <summary>
    /// Fixed at 1920 by 1080, whereas Unity reports the current window or display size.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

public enum CursorLockMode { None, Locked }

public static class Cursor
{
    public static bool visible = true;
    public static CursorLockMode lockState = CursorLockMode.None;
}

public static class Random
{
    private static readonly System.Random Rng = new System.Random();
    public static int Range(int min, int max) => max <= min ? min : Rng.Next(min, max);
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object
    {
        List<T> list = new List<T>();
        foreach (Object o in Scene.Objects)
            if (o is T t) list.Add(t);
        return list.ToArray();
    }
}
