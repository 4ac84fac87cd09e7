// Stand-in for UnityEngine (the Unity engine is not served). It holds the value math, objects,
// components, coroutines and the one physics query that the plug-in and the other stand-ins
// call, with Unity's rules where the plug-in leans on them: AddComponent and Instantiate call
// Awake, and a destroyed object compares equal to null. Positions are world positions; moving a
// parent does not carry its children. The world has one ground plane, at Physics.groundHeight.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => new(0f, -1f, 0f);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

    public static float Distance(Vector3 a, Vector3 b)
    {
        Vector3 d = a - b;
        return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
    }

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    /// <summary>Degrees about z, then x, then y, as Unity composes them.</summary>
    public static Quaternion Euler(Vector3 euler)
    {
        double hx = euler.x * Math.PI / 360, hy = euler.y * Math.PI / 360, hz = euler.z * Math.PI / 360;
        double cx = Math.Cos(hx), sx = Math.Sin(hx), cy = Math.Cos(hy), sy = Math.Sin(hy), cz = Math.Cos(hz), sz = Math.Sin(hz);
        return new Quaternion(
            (float)(cy * sx * cz + sy * cx * sz),
            (float)(sy * cx * cz - cy * sx * sz),
            (float)(cy * cx * sz - sy * sx * cz),
            (float)(cy * cx * cz + sy * sx * sz));
    }
}

public static class Mathf
{
    public const float PI = (float)Math.PI;

    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static int RoundToInt(float f) => (int)Math.Round(f);
}

public static class Random
{
    static readonly System.Random generator = new();

    public static int Range(int minInclusive, int maxExclusive) => generator.Next(minInclusive, maxExclusive);
}

public class Object
{
    bool destroyed;

    public virtual string name { get; set; } = "";

    public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    /// <summary>
    /// Reference equality only, so Equals(null) on a destroyed object is false here, while Unity's
    /// Equals treats a destroyed object as null just as == does.
    /// </summary>
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();

    static bool IsNull(Object o) => o is null || o.destroyed;

    internal Object Copy() => (Object)MemberwiseClone();

    /// <summary>
    /// Copies are shallow: a component field pointing into the original hierarchy keeps pointing
    /// there, where Unity repoints it to the matching copy.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        GameObject copy = original.Clone();
        copy.name = original.name + "(Clone)";
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            behaviour.Awaken();
        return copy;
    }

    /// <summary>Destroys at once rather than at the end of the frame.</summary>
    public static void Destroy(Object obj)
    {
        // OnDestroy is not called on anything destroyed here, unlike in Unity.
        if (obj is GameObject gameObject)
        {
            gameObject.transform.SetParent(null);
            foreach (Transform t in gameObject.transform.SelfAndDescendants().ToList())
            {
                t.gameObject.destroyed = true;
                t.gameObject.components.ForEach(c => c.destroyed = true);
            }
        }
        else if (obj is Component component)
        {
            // A Transform is removed like any other component here, which breaks the transform
            // property; Unity refuses to destroy a Transform.
            component.gameObject.components.Remove(component);
            component.destroyed = true;
        }
    }
}

public class GameObject : Object
{
    internal List<Component> components = new();

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        Attach(new Transform());
    }

    public Transform transform => (Transform)components[0];

    void Attach(Component component)
    {
        component.gameObject = this;
        components.Add(component);
    }

    /// <summary>
    /// Only Awake runs on the new component; Unity also calls OnEnable, and Start before the first
    /// frame update, and nothing in this stub calls either.
    /// </summary>
    public T AddComponent<T>() where T : Component, new()
    {
        T component = new();
        Attach(component);
        (component as MonoBehaviour)?.Awaken();
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    /// <summary>This object's components and its descendants'; every object counts as active.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        transform.SelfAndDescendants().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

    internal GameObject Clone()
    {
        GameObject copy = (GameObject)Copy();
        copy.components = new List<Component>();
        foreach (Component component in components)
            copy.Attach((Component)component.Copy());
        copy.transform.parent = null;
        copy.transform.children = new List<Transform>();
        foreach (Transform child in transform.children)
            child.gameObject.Clone().transform.SetParent(copy.transform);
        return copy;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Transform : Component
{
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    internal List<Transform> children = new();

    public Transform parent { get; internal set; }

    public void SetParent(Transform newParent)
    {
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
    }

    internal IEnumerable<Transform> SelfAndDescendants() =>
        new[] { this }.Concat(children.SelectMany(child => child.SelfAndDescendants()));
}

public class Behaviour : Component
{
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
    internal void Awaken()
    {
        for (Type type = GetType(); type != null; type = type.BaseType)
        {
            MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (awake == null) continue;
            awake.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
            return;
        }
    }

    /// <summary>Runs the routine up to its first yield, as Unity does; RunFrame resumes it.</summary>
    public Coroutine StartCoroutine(IEnumerator routine) => new(this, routine);

    /// <summary>
    /// Stand-in for one frame of the engine's loop: time moves on by deltaTime, and each running
    /// coroutine whose wait is over resumes once. A destroyed owner stops its coroutines.
    /// </summary>
    public static void RunFrame(float deltaTime = 0f) => Coroutine.RunFrame(deltaTime);
}

public sealed class Coroutine
{
    static readonly List<Coroutine> running = new();
    readonly MonoBehaviour owner;
    readonly IEnumerator routine;
    float wait;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        this.routine = routine;
        Step();
    }

    void Step()
    {
        if (!routine.MoveNext()) return;
        // Any other yield, a nested IEnumerator or Coroutine included, resumes on the next frame
        // here; Unity runs a yielded IEnumerator as a child routine and waits until a yielded
        // Coroutine ends.
        wait = routine.Current is WaitForSeconds delay ? delay.seconds : 0f;
        running.Add(this);
    }

    internal static void RunFrame(float deltaTime)
    {
        foreach (Coroutine coroutine in running.ToArray())
        {
            running.Remove(coroutine);
            if (coroutine.owner == null) continue;
            coroutine.wait -= deltaTime;
            if (coroutine.wait > 0f) running.Add(coroutine);
            else coroutine.Step();
        }
    }
}

public sealed class WaitForSeconds
{
    internal readonly float seconds;

    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public class ScriptableObject : Object { }

public class AudioSource : Behaviour
{
    public bool mute;

    public bool isPlaying { get; private set; }

    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;
}

public class Animator : Behaviour
{
    public float speed = 1f;

    public void SetTrigger(string name) { }
}

public class AnimationClip : Object
{
    public float length;
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Vector3 point;
}

public static class Physics
{
    /// <summary>Stand-in world: the height of its one flat ground, or null for none.</summary>
    public static float? groundHeight = 0f;

    /// <summary>
    /// layerMask and queryTriggerInteraction are ignored here, unlike in Unity, which filters hits
    /// by them.
    /// </summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        if (groundHeight is not float ground || direction.y >= 0f || origin.y < ground) return false;
        float distance = (origin.y - ground) / -direction.y;
        if (distance > maxDistance) return false;
        hitInfo.point = origin + direction * distance;
        return true;
    }
}

/// <summary>
/// Nothing here calls methods marked with this; Unity runs such static methods itself after
/// loading.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
