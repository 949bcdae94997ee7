// Stand-in for the Unity engine's Object (not the real UnityEngine): names, instance ids, copying
// a hierarchy (Instantiate) and destroying, with a destroyed object comparing equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private static int s_nextId;
    private readonly int m_instanceId = ++s_nextId;
    private string m_name = "";
    internal bool m_destroyed;

    public virtual string name
    {
        get => m_name;
        set => m_name = value;
    }

    public int GetInstanceID() => m_instanceId;

    /// <summary>
    /// This gives the bare name. Unity's ToString also appends the type in parentheses.
    /// </summary>
    public override string ToString() => name;

    /// <summary>
    /// Unity's Equals treats a destroyed object as equal to null, just as == does. Here it is plain
    /// reference equality, so a destroyed object's Equals(null) gives false.
    /// </summary>
    public override bool Equals(object other) => ReferenceEquals(this, other);

    public override int GetHashCode() => m_instanceId;

    public static implicit operator bool(Object obj) => obj is not null && !obj.m_destroyed;

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = !a, bNull = !b;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        GameObject copy = Copy(original);
        copy.transform.localPosition = position;
        copy.transform.localRotation = rotation;
        Engine.Wake(copy);
        return copy;
    }

    public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
    {
        GameObject copy = Copy(original);
        copy.transform.SetParent(parent, instantiateInWorldSpace);
        if (instantiateInWorldSpace)
        {
            copy.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);
        }
        Engine.Wake(copy);
        return copy;
    }

    public static void Destroy(Object obj) => Engine.DestroyAtFrameEnd(obj);

    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

    public static void DontDestroyOnLoad(Object target)
    {
        // There is only one scene, so nothing is ever unloaded.
    }

    // A copy of the hierarchy, not yet awake, at the root, named "(Clone)".
    private static GameObject Copy(GameObject original)
    {
        var map = new Dictionary<Object, Object>();
        GameObject copy = CopyTree(original, null, map);
        foreach ((Object from, Object to) in map)
        {
            if (from is Component source && source is not Transform)
            {
                CopyFields(source, (Component)to, map);
            }
        }
        copy.name = original.name + "(Clone)";
        return copy;
    }

    private static GameObject CopyTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(original.name)
        {
            layer = original.layer,
            tag = original.tag,
        };
        map[original] = copy;
        map[original.transform] = copy.transform;
        copy.transform.localPosition = original.transform.localPosition;
        copy.transform.localRotation = original.transform.localRotation;
        copy.transform.localScale = original.transform.localScale;
        copy.transform.Attach(parent);
        foreach (Component component in original.m_components)
        {
            if (component is not Transform)
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone);
                map[component] = clone;
            }
        }
        foreach (Transform child in original.transform)
        {
            CopyTree(child.gameObject, copy.transform, map);
        }
        copy.m_activeSelf = original.m_activeSelf;
        return copy;
    }

    // Behaviours get their public fields copied, engine components all of their state.
    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        // Unity copies a behaviour's serialized fields, which include private fields marked
        // SerializeField and exclude NonSerialized ones. Here a behaviour gets every public,
        // non-readonly field and no private one.
        bool everything = from is not MonoBehaviour;
        for (Type type = from.GetType(); type != typeof(Component); type = type.BaseType)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public
                | (everything ? BindingFlags.NonPublic : 0);
            foreach (FieldInfo field in type.GetFields(flags))
            {
                if (!field.IsInitOnly)
                {
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }
    }

    // References into the copied hierarchy point at the copies; arrays and collections are copied.
    private static object Remap(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Object obj:
                return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            case Array array:
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(Remap(copy.GetValue(i), map), i);
                }
                return copy;
            case IList or IDictionary:
                // Lists and dictionaries get a shallow copy whose elements are not remapped, so
                // their object entries still point into the original hierarchy. Unity remaps such
                // references in serialized lists to the clones.
                return Activator.CreateInstance(value.GetType(), value);
            default:
                return value;
        }
    }
}
