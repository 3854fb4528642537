// Stand-in for UnityEngine.Object, written for this project: names, destruction at the end of
// the frame (a destroyed object then compares equal to null), Instantiate and the finders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string objectName = string.Empty;

        /// <summary>True once the end-of-frame pass has destroyed it.</summary>
        internal bool destroyed;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? string.Empty;

        public int GetInstanceID() => id;

        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            Engine.QueueDestroy(obj, t);
        }

        /// <summary>
        /// Does nothing here, while Unity keeps the target alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = Prefabs.Copy(source, parent);
            if (original is GameObject) return copy as T;
            int index = source.components.IndexOf(original as Component);
            return copy.components[index] as T;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = Prefabs.Copy(source, null, position, rotation);
            if (original is GameObject) return copy as T;
            int index = source.components.IndexOf(original as Component);
            return copy.components[index] as T;
        }

        public static T FindFirstObjectByType<T>() where T : Object
            => Engine.SceneComponents().OfType<T>().FirstOrDefault();

        static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aAlive = IsAlive(a), bAlive = IsAlive(b);
            if (!aAlive || !bAlive) return aAlive == bAlive;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
    }

    /// <summary>
    /// Only HideAndDontSave is defined here; Unity's HideFlags also has None, HideInHierarchy,
    /// DontSave and other members.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

}

namespace UnityEngine
{
    /// <summary>A data asset; the game makes them in code here.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
