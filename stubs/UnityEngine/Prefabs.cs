// The stand-in's Instantiate, written for this project: a copy of an object tree with the same
// components and the same serialized field values, references inside the tree pointing at the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Prefabs
    {
        public static GameObject Copy(GameObject source, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            var made = new List<GameObject>();
            bool before = Engine.BuildingPrefab;
            Engine.BuildingPrefab = true;
            GameObject copy;
            try { copy = CopyTree(source, map, pairs, made); }
            finally { Engine.BuildingPrefab = before; }

            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            // Unity appends "(Clone)" on every Instantiate, so copying a clone gives a name ending
            // in "(Clone)(Clone)"; here a name that already ends in "(Clone)" is kept as it is.
            if (!source.name.EndsWith("(Clone)")) copy.name = source.name + "(Clone)";
            foreach (GameObject go in made) go.isPrefab = false;
            foreach (GameObject go in made) Engine.Adopt(go);
            return copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map,
            List<(Component, Component)> pairs, List<GameObject> made)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.activeSelfFlag = source.activeSelfFlag;
            made.Add(copy);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components)
            {
                if (component is Transform || component.destroyed) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone);
                map[component] = clone;
                pairs.Add((component, clone));
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map, pairs, made);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field)) continue;
                    if (Clone(field.GetValue(from), field.FieldType, map, out object value)) field.SetValue(to, value);
                }
            }
        }

        static bool IsSerialized(FieldInfo field)
        {
            if (field.IsNotSerialized || field.IsInitOnly || field.IsLiteral) return false;
            return field.IsPublic || field.IsDefined(typeof(SerializeField), false);
        }

        /// <summary>False when Unity would not serialize a value of this type, so the copy keeps its own.</summary>
        static bool Clone(object value, Type type, Dictionary<Object, Object> map, out object result)
        {
            result = value;
            if (value == null) return true;
            if (value is Object unityObject)
            {
                if (map.TryGetValue(unityObject, out Object mapped)) result = mapped;
                return true;
            }
            if (type.IsPrimitive || type.IsEnum || value is string || type.IsValueType) return true;
            if (value is Array array)
            {
                Type element = type.GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    if (Clone(array.GetValue(i), element, map, out object item)) copy.SetValue(item, i);
                }
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    // An element whose type Unity would not serialize is still added here, as the
                    // same reference; Unity leaves a list of such elements out of the copy, so the
                    // clone keeps its own.
                    Clone(item, element, map, out object cloned);
                    copy.Add(cloned);
                }
                result = copy;
                return true;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = Activator.CreateInstance(value.GetType(), true);
                CopyFields(value, copy, map);
                result = copy;
                return true;
            }
            return false;
        }
    }
}
