/*
 * Stand-in for Unity's scene objects and player loop: not Unity's code, written from the calls
 * src/ makes. Object treats a destroyed object as null; GameObject, Component and Transform keep a
 * real hierarchy with position, rotation and scale math; MonoBehaviour gets Awake on AddComponent,
 * LateUpdate once a frame in DefaultExecutionOrder order, OnDisable and OnDestroy, and coroutines.
 * Frames is the stand-in's own player loop, which a host calls to run frames; it is no Unity API.
 * Physics has no colliders, so every ray misses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// GameObjects join Frames.objects when built and leave it only when Flush destroys them, and
/// FindObjectsOfType walks that list; messages are parameterless instance methods found by
/// reflection on the type or a base, cached per type and name and invoked through Send, while
/// Destroy only queues an object until the Flush of Run or Reset.
/// </summary>
public class Object
{
    internal bool destroyed;
    private string objectName = "";

    public virtual string name
    {
        get => objectName;
        set => objectName = value;
    }

    public static implicit operator bool(Object value) => !ReferenceEquals(value, null) && !value.destroyed;

    public static bool operator ==(Object a, Object b)
    {
        bool aMissing = !a, bMissing = !b;
        return aMissing || bMissing ? aMissing && bMissing : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object value && this == value;
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>Destruction waits for the end of the current frame, as in Unity.</summary>
    public static void Destroy(Object obj)
    {
        if (obj)
            Frames.pending.Add(obj);
    }

    public static T[] FindObjectsOfType<T>() where T : Object => Frames.objects
        .Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) => this.order = order;
    public int order { get; }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    private bool active = true;

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform();
        transform.gameObject = this;
        components.Add(transform);
        Frames.objects.Add(this);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf => active;
    public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Deactivating sends OnDisable, but activating sends nothing: this stub never sends OnEnable,
    /// which Unity calls on activation.
    /// </summary>
    public void SetActive(bool value)
    {
        if (value == active)
            return;
        if (!value)
            foreach (var behaviour in transform.GetComponentsInChildren<Behaviour>())
                if (behaviour.enabled)
                    Frames.Send(behaviour, "OnDisable");
        active = value;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        component.sequence = Frames.order++;
        components.Add(component);
        // On an inactive object Awake is skipped for good, whereas Unity defers it until the
        // object first becomes active.
        if (activeInHierarchy)
            Frames.Send(component, "Awake");
        return component;
    }

    public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    internal long sequence;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    /// <summary>
    /// Inactive parents are searched too, while Unity's GetComponentInParent skips inactive objects
    /// unless asked to include them.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (var node = transform; node != null; node = node.parent)
        {
            var found = node.GetComponent<T>();
            if (found != null)
                return found;
        }
        return default;
    }

    /// <summary>Depth first, this object first; inactive objects only when asked for.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        void Visit(Transform node)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy)
                return;
            found.AddRange(node.gameObject.components.Where(c => !c.destroyed).OfType<T>());
            foreach (var child in node.children)
                Visit(child);
        }
        Visit(transform);
        return found.ToArray();
    }
}

public class Behaviour : Component
{
    private bool isEnabled = true;

    public bool enabled
    {
        get => isEnabled;
        // Setting true sends no OnEnable, unlike Unity.
        set
        {
            if (isEnabled && !value && gameObject.activeInHierarchy)
                Frames.Send(this, "OnDisable");
            isEnabled = value;
        }
    }

    public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;
}

public class Coroutine
{
    internal readonly Stack<IEnumerator> stack = new();
    internal MonoBehaviour owner;
    internal object waiting;
}

public class MonoBehaviour : Behaviour
{
    /// <summary>Runs at once to the first yield, then resumes once a frame until it ends.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine { owner = this };
        coroutine.stack.Push(routine);
        if (Frames.Step(coroutine))
            Frames.coroutines.Add(coroutine);
        return coroutine;
    }
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    private Transform parentTransform;

    internal Transform()
    {
    }

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform parent => parentTransform;

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    /// <summary>Component-wise, as Unity's approximation is for unskewed hierarchies.</summary>
    public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward;

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
        if (!worldPositionStays)
            return;
        Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
        localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
        rotation = worldRotation;
        position = worldPosition;
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Vector3 TransformPoint(Vector3 point) => position + TransformVector(point) - TransformVector(Vector3.zero);

    public Vector3 TransformVector(Vector3 vector)
    {
        Vector3 local = localRotation * Vector3.Scale(localScale, vector);
        return parent == null ? local : parent.TransformVector(local);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 local = parent == null ? point : parent.InverseTransformPoint(point);
        local = Quaternion.Inverse(localRotation) * (local - localPosition);
        return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
}

/// <summary>
/// The stand-in's player loop, not a Unity API: each Run advances time and audio, resumes
/// coroutines, calls LateUpdate, then carries out the frame's destructions.
/// </summary>
public static class Frames
{
    internal static readonly List<GameObject> objects = new();
    internal static readonly List<Object> pending = new();
    internal static readonly List<Coroutine> coroutines = new();
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    internal static long order;

    public static void Run(int count = 1, float deltaTime = 1f / 60f)
    {
        for (int frame = 0; frame < count; frame++)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            AudioSettings.dspTime += deltaTime;
            foreach (var source in Object.FindObjectsOfType<AudioSource>())
                source.Advance(deltaTime);
            // A coroutine is dropped once its owner is disabled or inactive, but Unity keeps
            // coroutines running on a disabled behaviour.
            foreach (var coroutine in coroutines.ToArray())
                if (!coroutine.owner.isActiveAndEnabled || !Step(coroutine))
                    coroutines.Remove(coroutine);
            var late = Object.FindObjectsOfType<MonoBehaviour>()
                .Where(b => Message(b.GetType(), "LateUpdate") != null)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0)
                .ThenBy(b => b.sequence).ToArray();
            foreach (var behaviour in late)
                if (behaviour.isActiveAndEnabled)
                    Send(behaviour, "LateUpdate");
            Flush();
        }
    }

    /// <summary>Destroys every object at once, for a host that starts over.</summary>
    public static void Reset()
    {
        foreach (var gameObject in objects.Where(o => o.transform.parent == null).ToArray())
            Object.Destroy(gameObject);
        coroutines.Clear();
        Flush();
    }

    internal static MethodInfo Message(Type type, string name)
    {
        if (!messages.TryGetValue((type, name), out var method))
        {
            for (var t = type; method == null && t != null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, name)] = method;
        }
        return method;
    }

    /// <summary>Calls a Unity message; an exception is logged and the frame goes on, as in Unity.</summary>
    internal static void Send(Component component, string name)
    {
        try
        {
            Message(component.GetType(), name)?.Invoke(component, null);
        }
        catch (TargetInvocationException exception)
        {
            Console.WriteLine(exception.InnerException);
        }
    }

    /// <summary>Returns true while the coroutine still waits for a later frame.</summary>
    internal static bool Step(Coroutine coroutine)
    {
        if (coroutine.waiting is AsyncOperation { isDone: false })
            return true;
        while (coroutine.stack.Count > 0)
        {
            var top = coroutine.stack.Peek();
            if (!top.MoveNext())
            {
                coroutine.stack.Pop();
                continue;
            }
            if (top.Current is IEnumerator nested)
            {
                coroutine.stack.Push(nested);
                continue;
            }
            // A yielded Coroutine holds the routine for one frame only, whereas Unity waits until
            // that coroutine ends.
            coroutine.waiting = top.Current;
            return true;
        }
        return false;
    }

    private static void Flush()
    {
        while (pending.Count > 0)
        {
            var next = pending[0];
            pending.RemoveAt(0);
            if (next.destroyed)
                continue;
            if (next is GameObject gameObject)
                DestroyTree(gameObject.transform);
            else if (next is Component component)
                DestroyComponent(component);
            next.destroyed = true;
        }
    }

    private static void DestroyTree(Transform node)
    {
        foreach (var component in node.gameObject.components.Where(c => c != node).ToArray())
            DestroyComponent(component);
        foreach (var child in node.children.ToArray())
            DestroyTree(child);
        node.destroyed = true;
        node.SetParent(null, false);
        node.gameObject.destroyed = true;
        objects.Remove(node.gameObject);
    }

    private static void DestroyComponent(Component component)
    {
        if (component.destroyed)
            return;
        if (component is Behaviour { isActiveAndEnabled: true })
            Send(component, "OnDisable");
        Send(component, "OnDestroy");
        component.destroyed = true;
        component.gameObject.components.Remove(component);
    }
}

public struct LayerMask
{
    /// <summary>
    /// Only these built-in names are known, so layers a Unity project defines give no bit here.
    /// </summary>
    private static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

    /// <summary>Names that are no layer are left out, as in Unity.</summary>
    public static int GetMask(params string[] layerNames) =>
        layerNames.Select(n => Array.IndexOf(builtIn, n)).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Vector3 point;
    public Vector3 normal;
}

public static class Physics
{
    /// <summary>The stand-in's world has no colliders, so nothing is hit.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
                               int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        return false;
    }
}

public sealed class CharacterController : Component
{
    public bool enabled { get; set; } = true;
    public float height { get; set; } = 2f;
    public Vector3 center { get; set; } = new(0f, 1f, 0f);

    public Bounds bounds => new(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, new Vector3(0.5f, height, 0.5f)));
}
