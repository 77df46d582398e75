// Stand-in for Unity's Transform and RectTransform: local position, rotation and scale in a parent chain,
// with world values computed by real matrix maths.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public enum Space { World, Self }

public class Transform : Component, IEnumerable {
    [NonSerialized] internal Transform m_parent;
    [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
    internal Vector3 m_localPosition;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = Vector3.one;

    public Transform parent { get => m_parent; set => SetParent(value, true); }
    public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];
    public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    public void SetSiblingIndex(int index) { if (m_parent == null) return; m_parent.m_children.Remove(this); m_parent.m_children.Insert(Math.Clamp(index, 0, m_parent.m_children.Count), this); }
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    public bool IsChildOf(Transform parent) { for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true; return false; }

    public Transform Find(string n) {
        string[] parts = n.Split('/');
        Transform t = this;
        foreach (string p in parts) {
            Transform next = null;
            foreach (Transform c in t.m_children) if (c.gameObject.name == p) { next = c; break; }
            if (next == null) return null;
            t = next;
        }
        return t;
    }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays) {
        if (p == m_parent) return;
        Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
        bool wasActive = gameObject.activeInHierarchy;
        m_parent?.m_children.Remove(this);
        m_parent = p;
        p?.m_children.Add(this);
        if (worldPositionStays) {
            position = pos; rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        bool isActive = gameObject.activeInHierarchy;
        if (!wasActive && isActive) GameObject.Awaken(gameObject);
        else if (wasActive && !isActive) GameObject.Disable(gameObject);
    }
    private static float Div(float a, float b) => b == 0f ? a : a / b;

    public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
    public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
    public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

    public Matrix4x4 localToWorldMatrix {
        get {
            Matrix4x4 m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
            return m_parent == null ? m : m_parent.localToWorldMatrix * m;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 position {
        get => m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition);
        set => m_localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
    public Quaternion rotation {
        get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
    public Vector3 TransformDirection(Vector3 d) => rotation * d;

    public void Translate(Vector3 t) => Translate(t, Space.Self);
    public void Translate(Vector3 t, Space relativeTo) => position += relativeTo == Space.Self ? TransformDirection(t) : t;
    public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
    public void Rotate(Vector3 euler, Space relativeTo) {
        Quaternion q = Quaternion.Euler(euler);
        if (relativeTo == Space.Self) m_localRotation = m_localRotation * q; else rotation = q * rotation;
    }
    public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
    public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
    public void Rotate(Vector3 axis, float angle, Space relativeTo) {
        Quaternion q = Quaternion.AngleAxis(angle, axis);
        if (relativeTo == Space.Self) m_localRotation = m_localRotation * q; else rotation = q * rotation;
    }
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp) { Vector3 d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }
    public void LookAt(Transform target) => LookAt(target.position);
}

public sealed class RectTransform : Transform {
    public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta = new Vector2(100f, 100f);
    /// <summary>
    /// The anchored position is just the local x and y here, and offsetMin and offsetMax ignore the
    /// anchors, unlike Unity, where both are measured from the anchor reference points in the
    /// parent's rectangle.
    /// </summary>
    public Vector2 anchoredPosition { get => new Vector2(m_localPosition.x, m_localPosition.y); set => m_localPosition = new Vector3(value.x, value.y, m_localPosition.z); }
    public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); } }
    public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); } }
    // With no canvas to lay out against, the rectangle is the size delta around the pivot.
    public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    internal static void CopyLayout(RectTransform from, RectTransform to) {
        to.anchorMin = from.anchorMin; to.anchorMax = from.anchorMax; to.pivot = from.pivot; to.sizeDelta = from.sizeDelta;
    }
}
