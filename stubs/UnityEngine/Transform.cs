// Stand-in for the Unity engine's Transform (not the real UnityEngine): local position, rotation and
// scale under a parent, and the world pose worked out from them.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    private readonly List<Transform> m_children = new();
    private Transform m_parent;
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent
    {
        get => m_parent;
        set => SetParent(value);
    }

    public Vector3 position
    {
        get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
        set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
        set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }

    public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

    public Vector3 eulerAngles => rotation.eulerAngles;

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 up => rotation * Vector3.up;

    public Vector3 right => rotation * Vector3.right;

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
            return m_parent == null ? local : m_parent.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

    public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

    public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public void SetParent(Transform parent) => SetParent(parent, true);

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        Vector3 worldScale = lossyScale;
        Attach(parent);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            Vector3 parentScale = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
        }
        Engine.Wake(gameObject);
    }

    // Moves under the parent, keeping the local values, without waking anything.
    internal void Attach(Transform parent)
    {
        m_parent?.m_children.Remove(this);
        m_parent = parent;
        parent?.m_children.Add(this);
    }

    /// <summary>
    /// Matches only a direct child by exact name, while Unity's Find also takes a slash-separated
    /// path to deeper children.
    /// </summary>
    public Transform Find(string name) => m_children.Find(child => child.name == name);

    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t != null; t = t.m_parent)
        {
            if (t == parent)
            {
                return true;
            }
        }
        return false;
    }

    public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
}
