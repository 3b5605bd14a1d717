// Stand-in for UnityEngine.Transform / RectTransform (Unity engine): the hierarchy and positions.
using System;
using System.Collections;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 eulerAngles { get; set; }
        public Vector3 localEulerAngles { get; set; }
        public Vector3 localScale { get; set; }
        public Vector3 lossyScale => throw new NotImplementedException();
        public Vector3 forward { get; set; }
        public Vector3 right { get; set; }
        public Vector3 up { get; set; }
        public Transform parent { get; set; }
        public Transform root => throw new NotImplementedException();
        public int childCount => throw new NotImplementedException();
        public void SetParent(Transform parent) => throw new NotImplementedException();
        public void SetParent(Transform parent, bool worldPositionStays) => throw new NotImplementedException();
        public Transform GetChild(int index) => throw new NotImplementedException();
        public Transform Find(string n) => throw new NotImplementedException();
        public void SetAsFirstSibling() => throw new NotImplementedException();
        public void SetAsLastSibling() => throw new NotImplementedException();
        public void SetSiblingIndex(int index) => throw new NotImplementedException();
        public int GetSiblingIndex() => throw new NotImplementedException();
        public void DetachChildren() => throw new NotImplementedException();
        public bool IsChildOf(Transform parent) => throw new NotImplementedException();
        public void LookAt(Transform target) => throw new NotImplementedException();
        public void LookAt(Vector3 worldPosition) => throw new NotImplementedException();
        public void Rotate(Vector3 eulers) => throw new NotImplementedException();
        public void Translate(Vector3 translation) => throw new NotImplementedException();
        public Vector3 TransformPoint(Vector3 position) => throw new NotImplementedException();
        public Vector3 InverseTransformPoint(Vector3 position) => throw new NotImplementedException();
        public Vector3 TransformDirection(Vector3 direction) => throw new NotImplementedException();
        public Vector3 InverseTransformDirection(Vector3 direction) => throw new NotImplementedException();
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) => throw new NotImplementedException();
        public IEnumerator GetEnumerator() => throw new NotImplementedException();
    }

    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Rect rect => throw new NotImplementedException();
        public void SetSizeWithCurrentAnchors(Axis axis, float size) => throw new NotImplementedException();
        public void GetWorldCorners(Vector3[] fourCornersArray) => throw new NotImplementedException();
    }
}
