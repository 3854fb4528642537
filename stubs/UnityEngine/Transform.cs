// Stand-in for UnityEngine.Transform, written for this project: the hierarchy and the
// local/world conversions.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentRef;
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;

        public Transform parent
        {
            get => parentRef;
            set => SetParent(value, true);
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>
        /// Only direct children are searched, by exact name, and null comes back when none match;
        /// Unity's Transform.Find also takes slash-separated paths such as "a/b" and walks down
        /// through descendants.
        /// </summary>
        public Transform Find(string childName)
        {
            foreach (Transform child in children)
            {
                if (child.name == childName) return child;
            }
            return null;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (parentRef == newParent) return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentRef?.children.Remove(this);
            parentRef = newParent;
            parentRef?.children.Add(this);
            // Only world position and rotation are kept here; Unity's SetParent with
            // worldPositionStays also changes localScale so that the world scale stays the same,
            // which this stub does not do.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            bool isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive) Engine.ActivityChanged(gameObject, isActive);
        }

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Vector3 position
        {
            get => parentRef == null ? localPositionValue : parentRef.TransformPoint(localPositionValue);
            set => localPositionValue = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentRef == null ? localRotationValue : parentRef.rotation * localRotationValue;
            set => localRotationValue = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 scale = localScaleValue;
                for (Transform t = parentRef; t != null; t = t.parentRef) scale = Vector3.Scale(scale, t.localScaleValue);
                return scale;
            }
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
            => localRotationValue = localRotationValue * Quaternion.Euler(xAngle, yAngle, zAngle);

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPositionValue + localRotationValue * Vector3.Scale(localScaleValue, point);
            return parentRef == null ? local : parentRef.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentRef == null ? point : parentRef.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotationValue) * (inParent - localPositionValue);
            return Vector3.InverseScale(unrotated, localScaleValue);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
    }
}
