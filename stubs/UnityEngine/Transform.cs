/* Stand-in for the Unity engine: Transform, the hierarchy and the local and world pose. */
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each Transform keeps only its local pose and a parent link. World position, rotation, scale
    /// and matrices are computed on every read by walking up the parents. SetParent moves the child
    /// between the parents' lists, keeps the world pose when asked, and passes HostLoop.Changed the
    /// object and its earlier activeInHierarchy.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform parentRef;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;

        internal Transform()
        {
        }

        public Vector3 localPosition
        {
            get => lp;
            set => lp = value;
        }

        public Quaternion localRotation
        {
            get => lr;
            set => lr = value;
        }

        public Vector3 localScale
        {
            get => ls;
            set => ls = value;
        }

        public Matrix4x4 localToWorldMatrix => (object)parentRef == null ? Matrix4x4.TRS(lp, lr, ls) : parentRef.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => (object)parentRef == null ? lp : parentRef.localToWorldMatrix.MultiplyPoint3x4(lp);
            set => lp = (object)parentRef == null ? value : parentRef.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => (object)parentRef == null ? lr : parentRef.rotation * lr;
            set => lr = (object)parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }

        /// <summary>
        /// Scale is multiplied per axis without the parents' rotation, unlike Unity, whose
        /// lossyScale reflects rotated parents.
        /// </summary>
        public Vector3 lossyScale => (object)parentRef == null ? ls : Vector3.Scale(parentRef.lossyScale, ls);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Transform parent
        {
            get => parentRef;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t.parentRef != null)
                {
                    t = t.parentRef;
                }
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>Finds a child by name, or a descendant by a path such as "a/b".</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if ((object)t == null)
                {
                    return null;
                }
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; (object)t != null; t = t.parentRef)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!p)
            {
                p = null;
            }
            if (p == parentRef)
            {
                return;
            }
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError("Cannot make a transform a child of itself or of its own child.");
                return;
            }
            bool was = go.activeInHierarchy;
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            parentRef?.children.Remove(this);
            parentRef = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                SetPositionAndRotation(wp, wr);
                Vector3 s = p == null ? Vector3.one : p.lossyScale;
                ls = new Vector3(s.x != 0f ? ws.x / s.x : 0f, s.y != 0f ? ws.y / s.y : 0f, s.z != 0f ? ws.z / s.z : 0f);
            }
            HostLoop.Changed(go, was);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            lp = localPosition;
            lr = localRotation;
        }
    }
}
