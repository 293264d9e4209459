// Stand-in for Unity's Object.Instantiate: deep-copies a GameObject tree (or member-wise copies another Object), pointing references inside the tree at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        private const BindingFlags DeclaredFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();

        internal static Object CloneObject(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // MemberwiseClone copies every field first, private ones included, and CopyFields
                // then overwrites only the serialized ones. So state Unity does not serialize is
                // carried over here, while Unity gives such fields the values the new instance's
                // own initializers set.
                var copy = (Object)memberwise.Invoke(original, null);
                copy.id = NextId();
                copy.objName = original.objName + "(Clone)";
                CopyFields(original, copy, null);
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(source, map);
            root.objName = source.objName + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c && c is not Transform) CopyFields(c, pair.Value, map);
            if (parent != null) root.transform.Reparent(parent, worldPositionStays);
            else if (!position.HasValue) { position = source.transform.position; rotation = source.transform.rotation; }
            if (position.HasValue) { root.transform.position = position.Value; root.transform.rotation = rotation; }
            root.Refresh();
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.objName, source.transform.GetType(), source.activeSelf) { layer = source.layer, tag = source.tag };
            Transform from = source.transform, to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[source] = copy;
            map[from] = to;
            if (from.GetType() != typeof(Transform)) CopyFields(from, to, map);
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.go = copy;
                copy.components.Add(cc);
                if (cc is MonoBehaviour mb) Engine.Register(mb);
                map[c] = cc;
            }
            foreach (Transform child in from.children)
            {
                Transform childCopy = CopyTree(child.go, map).transform;
                childCopy.parentValue = to;
                to.children.Add(childCopy);
            }
            return copy;
        }

        // Unity copies a script's serialized fields (public or [SerializeField], not readonly); an engine component (UnityEngine stand-in) has all its fields copied.
        private static FieldInfo[] CopiedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool all = t.Assembly == typeof(Object).Assembly && t.Namespace?.StartsWith("UnityEngine") == true;
                foreach (FieldInfo f in t.GetFields(DeclaredFields))
                    if (!f.IsDefined(typeof(NonSerializedAttribute)) && !typeof(Delegate).IsAssignableFrom(f.FieldType) && (all || !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField)))))
                        list.Add(f);
            }
            return fieldCache[type] = list.ToArray();
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in CopiedFields(from.GetType())) f.SetValue(to, Copy(f.GetValue(from), map, 0));
        }

        private static bool Plain(Type type)
        {
            if (type.IsPrimitive || type.IsEnum) return true;
            if (!type.IsValueType) return false;
            if (!plain.TryGetValue(type, out bool p))
            {
                plain[type] = true;
                plain[type] = p = Array.TrueForAll(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), f => Plain(f.FieldType));
            }
            return p;
        }

        private static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out Object m) ? m : o;
                case string: return value;
                case Array a when depth < 4:
                    var arr = (Array)a.Clone();
                    if (Plain(a.GetType().GetElementType())) return arr;
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Copy(arr.GetValue(i), map, depth + 1), i);
                    return arr;
            }
            Type type = value.GetType();
            if (Plain(type) || depth >= 4 || value is Delegate) return value;
            if (value is IEnumerable)
            {
                // Any collection with a one-argument copy constructor is copied here, so a public
                // Dictionary or HashSet field reaches the clone. Unity does not serialize those
                // types, and its clone keeps the field's initializer value instead.
                ConstructorInfo ctor = Array.Find(type.GetConstructors(), c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsAssignableFrom(type) && !c.GetParameters()[0].ParameterType.IsValueType);
                if (ctor == null) return value;
                object copy = ctor.Invoke(new[] { value });
                if (copy is IList list && !list.IsFixedSize)
                    for (int i = 0; i < list.Count; i++) list[i] = Copy(list[i], map, depth + 1);
                return copy;
            }
            if (type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly)
            {
                object copy = memberwise.Invoke(value, null);
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsPrimitive && !f.IsDefined(typeof(NonSerializedAttribute))) f.SetValue(copy, Copy(f.GetValue(value), map, depth + 1));
                return copy;
            }
            // An instance of a class without [Serializable] comes back as the same reference, so
            // the original and the clone share it. Unity does not serialize such a field and
            // leaves the clone's field as its initializer set it.
            return value;
        }
    }
}
