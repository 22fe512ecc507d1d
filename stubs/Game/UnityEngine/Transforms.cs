// Stands in for UnityEngine's Transform and RectTransform: the object tree and real world/local maths
// (position, rotation and scale through the parent chain; a RectTransform's rect from its anchors in the parent's rect).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized] internal readonly List<Transform> Children = new List<Transform>();
        [NonSerialized] private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent => _parent;

        public virtual Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>The scale down the chain, rotations between left out.</summary>
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent))
            {
                return;
            }
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            Detach();
            if (!(p is null))
            {
                _parent = p;
                p.Children.Add(this);
            }
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                var ps = _parent is null ? Vector3.one : _parent.lossyScale;
                _localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            gameObject.Wake();
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = localPosition + _localRotation * Vector3.Scale(_localScale, position);
            return _parent is null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = _parent is null ? position : _parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(_localRotation) * (p - localPosition);
            return new Vector3(p.x / _localScale.x, p.y / _localScale.y, p.z / _localScale.z);
        }

        /// <summary>A child by name, or a path of names split by '/'.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.Children.Find(c => c.name == part);
                if (t is null)
                {
                    return null;
                }
            }
            return t;
        }

        /// <summary>
        /// A root transform gives 0 in this stub, unlike Unity, where a root's index among the
        /// scene's root objects comes back.
        /// </summary>
        public int GetSiblingIndex() => _parent is null ? 0 : _parent.Children.IndexOf(this);

        /// <summary>
        /// Calling this on a root transform does nothing in this stub, unlike Unity, where it
        /// reorders the scene's root objects.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (_parent is not null)
            {
                _parent.Children.Remove(this);
                _parent.Children.Insert(Mathf.Clamp(index, 0, _parent.Children.Count), this);
            }
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // A copy of the list, so a loop may move or drop children.
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        internal void BecomeRect()
        {
            var rt = new RectTransform { _go = _go, _parent = _parent, _localRotation = _localRotation, _localScale = _localScale };
            rt.Children.AddRange(Children);
            Children.ForEach(c => c._parent = rt);
            if (_parent is not null)
            {
                _parent.Children[_parent.Children.IndexOf(this)] = rt;
            }
            _go.Components[0] = rt;
            _destroyed = true;
        }

        internal void Detach()
        {
            _parent?.Children.Remove(this);
            _parent = null;
        }
    }

    /// <summary>Plain 2D layout: the rect follows the anchors inside the parent's rect (the screen for a root canvas).</summary>
    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private float _z;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                var size = OnScreen ? new Vector2(Screen.width, Screen.height) : Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                var a = OnScreen ? new Vector2(Screen.width * pivot.x, Screen.height * pivot.y) : AnchorPoint + anchoredPosition;
                return new Vector3(a.x, a.y, _z);
            }
            set
            {
                anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint;
                _z = value.z;
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var d = sizeDelta;
            d[i] = size - ParentRect.size[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = d;
        }

        /// <summary>Bottom left, top left, top right, bottom right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        // Where the anchors put the pivot in the parent's local space.
        private Vector2 AnchorPoint
        {
            get
            {
                var p = ParentRect;
                var a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return p.min + Vector2.Scale(p.size, a);
            }
        }

        // A root overlay canvas: the screen drives its rect, whatever its anchors say.
        private bool OnScreen => parent is null && gameObject?.GetComponent<Canvas>() is Canvas c && c.renderMode == RenderMode.ScreenSpaceOverlay;

        private Rect ParentRect
            => parent is RectTransform rt ? rt.rect : new Rect(0f, 0f, Screen.width, Screen.height);
    }
}
