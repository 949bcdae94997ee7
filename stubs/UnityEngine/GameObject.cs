// Stand-in for the Unity engine's GameObject (not the real UnityEngine): a named, layered object in
// the scene's hierarchy that holds components and can be switched on and off.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> s_live = new();
    internal readonly List<Component> m_components = new();
    internal bool m_activeSelf = true;
    public int layer;
    public string tag = "Untagged";

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        s_live.Add(this);
    }

    public Transform transform { get; }

    public GameObject gameObject => this;

    public bool activeSelf => m_activeSelf;

    public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        m_activeSelf = value;
        Engine.Wake(this);
    }

    public bool CompareTag(string value) => tag == value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
        {
            if (GetComponent(required.m_Type) == null)
            {
                AddComponent(required.m_Type);
            }
        }
        var component = (Component)Activator.CreateInstance(type, true);
        Attach(component);
        Engine.Wake(this);
        return component;
    }

    internal void Attach(Component component)
    {
        component.gameObject = this;
        m_components.Add(component);
    }

    private Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            if (t.gameObject.GetComponent<T>() is T found)
            {
                return found;
            }
        }
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !go.activeInHierarchy)
        {
            return;
        }
        found.AddRange(go.m_components.OfType<T>());
        foreach (Transform child in go.transform)
        {
            Collect(child.gameObject, includeInactive, found);
        }
    }

    // The first active object of that name in the scene.
    public static GameObject Find(string name) => s_live.FirstOrDefault(go => go.name == name && go.activeInHierarchy);
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public readonly Type m_Type;

    public RequireComponent(Type requiredComponent)
    {
        m_Type = requiredComponent;
    }
}
