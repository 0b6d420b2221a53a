// Stand-in for the Unity engine (UnityEngine): Transform, with the hierarchy and the local-to-world math.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        [NonSerialized] private Transform _parent;
        [NonSerialized] private readonly List<Transform> _children = new List<Transform>();

        /// <summary>
        /// parent has no setter here, so only SetParent changes it; in Unity, transform.parent can
        /// also be assigned, which acts like SetParent with worldPositionStays true.
        /// </summary>
        public Transform parent
        {
            get { return _parent; }
        }

        public Transform root
        {
            get { return _parent != null ? _parent.root : this; }
        }

        public int childCount
        {
            get { return _children.Count; }
        }

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform current = this; current != null; current = current._parent)
            {
                if (current == ancestor) { return true; }
            }
            return false;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;

            if (_parent != null) { _parent._children.Remove(this); }
            _parent = newParent;
            if (newParent != null) { newParent._children.Add(this); }

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = newParent != null ? Divide(worldScale, newParent.lossyScale) : worldScale;
            }
        }

        public Vector3 localPosition
        {
            get { return _localPosition; }
            set { _localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return _localRotation; }
            set { _localRotation = value; }
        }

        public Vector3 localScale
        {
            get { return _localScale; }
            set { _localScale = value; }
        }

        public Vector3 position
        {
            get { return _parent != null ? _parent.TransformPoint(_localPosition) : _localPosition; }
            set { _localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return _parent != null ? _parent.rotation * _localRotation : _localRotation; }
            set { _localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value; }
        }

        /// <summary>As in the engine, an approximation that ignores rotation between the levels.</summary>
        public Vector3 lossyScale
        {
            get { return _parent != null ? Vector3.Scale(_parent.lossyScale, _localScale) : _localScale; }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = _localPosition + _localRotation * Vector3.Scale(_localScale, point);
            return _parent != null ? _parent.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent != null ? _parent.InverseTransformPoint(point) : point;
            return Divide(Quaternion.Inverse(_localRotation) * (inParent - _localPosition), _localScale);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 inParent = _localRotation * Vector3.Scale(_localScale, vector);
            return _parent != null ? _parent.TransformVector(inParent) : inParent;
        }

        private static Vector3 Divide(Vector3 value, Vector3 scale)
        {
            return new Vector3(
                scale.x != 0f ? value.x / scale.x : 0f,
                scale.y != 0f ? value.y / scale.y : 0f,
                scale.z != 0f ? value.z / scale.z : 0f);
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// Here rect is a plain field that callers may set; in Unity it is a read-only property
        /// computed from the anchors, pivot and size.
        /// </summary>
        public Rect rect;
    }
}
