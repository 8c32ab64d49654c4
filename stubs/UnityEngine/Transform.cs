// Part of the stand-in of the Unity engine: Transform and RectTransform (no rotation; Find/GetChild create missing children).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        internal Vector3 local;
        internal Vector3 scale = Vector3.one;

        public Vector3 localPosition
        {
            get => local;
            set => local = value;
        }

        public Vector3 localScale
        {
            get => scale;
            set => scale = value;
        }

        /// <summary>
        /// The Euler angles are only stored and never read by position or scale, so setting them
        /// rotates nothing, unlike Unity.
        /// </summary>
        public Vector3 localEulerAngles { get; set; }

        Vector3 lossyScale => parentT == null ? scale : Mul(parentT.lossyScale, scale);

        public Vector3 position
        {
            get => parentT == null ? local : parentT.position + Mul(parentT.lossyScale, local);
            set => local = parentT == null ? value : Div(value - parentT.position, parentT.lossyScale);
        }

        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        public Transform parent
        {
            get => parentT;
            set => SetParent(value);
        }

        // as Unity's parent setter: the world position and scale stay
        void SetParent(Transform newParent)
        {
            if (newParent == parentT)
                return;
            Vector3 pos = position, lossy = lossyScale;
            EngineHost.ChangeActivation(gameObject, () =>
            {
                parentT?.children.Remove(this);
                parentT = newParent;
                newParent?.children.Add(this);
            });
            position = pos;
            scale    = newParent == null ? lossy : Div(lossy, newParent.lossyScale);
        }

        public int childCount => children.Count;

        // past the last child, blank children are added
        public Transform GetChild(int index)
        {
            // Unity throws for an index past the last child; this stub pads with blank children
            // instead.
            while (children.Count <= index)
                NewChild("New Game Object");
            return children[index];
        }

        // the direct child of that name (inactive too); an empty one is created when there is none
        public Transform Find(string n)
        {
            // Unity returns null when no child matches and reads '/' as a path separator; here the
            // whole string is compared with a direct child's name.
            foreach (var child in children)
                if (child.gameObject.name == n)
                    return child;
            return NewChild(n);
        }

        internal Transform NewChild(string n)
        {
            var t = new GameObject(n, new RectTransform(), gameObject.inScene).transform;
            t.parentT = this;
            children.Add(t);
            return t;
        }

        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentT == null)
                return;
            parentT.children.Remove(this);
            parentT.children.Insert(System.Math.Clamp(index, 0, parentT.children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    // anchoredPosition is the local position (anchors at the parent's pivot); sizeDelta is independent
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => new Vector2(local.x, local.y);
            set => local = new Vector3(value.x, value.y, local.z);
        }

        public Vector3 anchoredPosition3D
        {
            get => local;
            set => local = value;
        }
    }
}
