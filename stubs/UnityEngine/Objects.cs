/*
 * Stand-in for the engine, holding only what the plug-in calls: the object model. Object with the
 * engine's truth test (a destroyed object tests false and equals null), GameObject with its
 * components and active state, Component, Behaviour, MonoBehaviour with its messages and
 * coroutines, Transform with parent, children and local and world placement, RectTransform and
 * ScriptableObject. Instantiate clones a GameObject tree with components of the same types and
 * shallow field copies, remapping references inside the cloned tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Flags that keep an object from being unloaded or saved.</summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    /// <summary>Shapes that GameObject.CreatePrimitive builds.</summary>
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad,
    }

    /// <summary>Coordinate space of a transform operation.</summary>
    public enum Space
    {
        World,
        Self,
    }

    /// <summary>Base of every engine object: a name, an id and the destroyed-aware truth test.</summary>
    public class Object
    {
        private static int lastInstanceId;
        private int instanceId = System.Threading.Interlocked.Increment(ref lastInstanceId);
        private string nameValue = "";
        internal bool destroyed;
        internal bool dontDestroyOnLoad;

        /// <summary>The object's name; a component shares its GameObject's name.</summary>
        public string name
        {
            get { return NameOwner.nameValue; }
            set { NameOwner.nameValue = value ?? ""; }
        }

        /// <summary>Unload and save flags; only stored.</summary>
        public HideFlags hideFlags { get; set; }

        internal virtual Object NameOwner => this;

        public int GetInstanceID() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object? other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => instanceId;

        public static implicit operator bool(Object? exists) => !ReferenceEquals(exists, null) && !exists.destroyed;

        public static bool operator ==(Object? x, Object? y)
        {
            bool xAlive = x, yAlive = y;
            if (!xAlive || !yAlive)
            {
                return xAlive == yAlive;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object? x, Object? y) => !(x == y);

        /// <summary>Destroys the object now: messages OnDisable and OnDestroy, then it tests false.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys the object after <paramref name="t"/> seconds of game time.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (!obj)
            {
                return;
            }
            if (t > 0f)
            {
                Engine.ScheduleDestroy(obj, Time.time + t);
                return;
            }
            // Destruction happens here at once, so the object tests false straight after the call.
            // Unity delays the actual destruction until after the current Update loop, though
            // still before rendering.
            obj.DestroyNow();
        }

        /// <summary>Marks the object (its root GameObject for a component) to survive scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (!target)
            {
                return;
            }
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                // For a GameObject below the root, this stub marks the root instead. Unity, whose
                // call works only for root GameObjects or components on them, gives a warning in
                // that case.
                go.transform.root.gameObject.dontDestroyOnLoad = true;
            }
            else
            {
                target.dontDestroyOnLoad = true;
            }
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.gameObjects.ToArray())
            {
                if (!go || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                if (go is T self)
                {
                    found.Add(self);
                }
                foreach (var c in go.components)
                {
                    if (c is T t)
                    {
                        found.Add(t);
                    }
                }
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, null, false, position, rotation);

        private static T Clone<T>(T original, Transform? parent, bool worldStays, Vector3? position, Quaternion? rotation)
            where T : Object
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.instanceId = System.Threading.Interlocked.Increment(ref lastInstanceId);
                copy.dontDestroyOnLoad = false;
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            var clone = CloneTree(sourceGo, map, pairs);
            clone.name = sourceGo.name + "(Clone)";
            foreach (var pair in pairs)
            {
                CopyFields(pair.Key, pair.Value, map);
            }
            var t = clone.transform;
            if (parent != null)
            {
                var worldPos = sourceGo.transform.position;
                var worldRot = sourceGo.transform.rotation;
                t.AttachTo(parent);
                if (worldStays)
                {
                    t.position = worldPos;
                    t.rotation = worldRot;
                }
            }
            if (position.HasValue)
            {
                t.position = position.Value;
            }
            if (rotation.HasValue)
            {
                t.rotation = rotation.Value;
            }
            if (clone.IsLive)
            {
                GameObject.NotifyActivation(clone, true);
            }
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map,
            List<KeyValuePair<Component, Component>> pairs)
        {
            var clone = new GameObject(source.name, source.transform is RectTransform);
            clone.activeSelf = source.activeSelf;
            clone.layer = source.layer;
            map[source] = clone;
            map[source.transform] = clone.transform;
            pairs.Add(new KeyValuePair<Component, Component>(source.transform, clone.transform));
            foreach (var c in source.components.ToArray())
            {
                if (c is Transform || !c)
                {
                    continue;
                }
                var copy = clone.Attach(c.GetType());
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (var child in source.transform.children.ToArray())
            {
                var childClone = CloneTree(child.gameObject, map, pairs);
                childClone.transform.parentValue = clone.transform;
                clone.transform.children.Add(childClone.transform);
            }
            return clone;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Transform ft && to is Transform tt)
            {
                tt.localPositionValue = ft.localPositionValue;
                tt.localRotationValue = ft.localRotationValue;
                tt.localScaleValue = ft.localScaleValue;
            }
            if (from is Behaviour fb && to is Behaviour tb)
            {
                tb.enabledValue = fb.enabledValue;
            }
            for (var type = from.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour)
                && type != typeof(Component) && type != typeof(Transform); type = type.BaseType)
            {
                var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly);
                foreach (var field in fields)
                {
                    // Every instance field, public or private, is copied here by reference, so a
                    // list or other reference-typed value ends up shared between original and
                    // clone. Only direct references and Object arrays are remapped into the cloned
                    // tree. Unity copies only serialized fields: serialized lists and arrays get
                    // their own copies, and non-serialized fields are left at their defaults.
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        private static object? Remap(object? value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out var mapped))
            {
                return mapped;
            }
            if (value is Object[] array)
            {
                var copy = (Object[])array.Clone();
                var changed = false;
                for (var i = 0; i < copy.Length; i++)
                {
                    if (copy[i] is Object e && map.TryGetValue(e, out var m))
                    {
                        copy[i] = m;
                        changed = true;
                    }
                }
                return changed ? copy : value;
            }
            return value;
        }
    }

    /// <summary>A named node holding a Transform and further components, active or inactive.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;

        public GameObject(string name) : this(name, false)
        {
        }

        /// <summary>Creates the object and adds the given component types (RectTransform replaces Transform).</summary>
        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (var type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform))
                {
                    AddComponent(type);
                }
            }
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            Attach(rect ? typeof(RectTransform) : typeof(Transform));
            Engine.gameObjects.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public GameObject gameObject => this;

        /// <summary>
        /// Any value is stored here. Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf
        {
            get { return activeSelfValue; }
            internal set { activeSelfValue = value; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parentValue)
                {
                    if (!t.gameObject.activeSelfValue)
                    {
                        return false;
                    }
                }
                return !destroyed;
            }
        }

        internal bool isAsset;

        /// <summary>True when the object is active and in the scene rather than a loaded asset, so its scripts run.</summary>
        internal bool IsLive => activeInHierarchy && !transform.root.gameObject.isAsset;

        /// <summary>Makes an asset: a GameObject outside the scene whose scripts get no messages until cloned.</summary>
        internal static GameObject CreateAsset(string name)
        {
            var go = new GameObject(name);
            go.isAsset = true;
            Engine.gameObjects.Remove(go);
            return go;
        }

        /// <summary>Builds a primitive: a GameObject with a MeshFilter, a MeshRenderer and a BoxCollider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Every shape gets a BoxCollider and an empty mesh that carries only the shape's name.
            // Unity gives a sphere a SphereCollider, a capsule or cylinder a CapsuleCollider, and
            // a plane or quad a MeshCollider, and fills in real geometry.
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>Activates or deactivates the object; messages OnEnable/OnDisable down the tree.</summary>
        public void SetActive(bool value)
        {
            if (destroyed || activeSelfValue == value)
            {
                return;
            }
            var was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy && !transform.root.gameObject.isAsset)
            {
                NotifyActivation(this, value);
            }
        }

        internal static void NotifyActivation(GameObject go, bool active)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb && mb)
                {
                    if (active)
                    {
                        mb.Activate();
                    }
                    else
                    {
                        mb.Deactivate(true);
                    }
                }
            }
            foreach (var child in go.transform.children.ToArray())
            {
                if (child && child.gameObject.activeSelfValue)
                {
                    NotifyActivation(child.gameObject, active);
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component; Awake and OnEnable run at once when the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform))
                {
                    var old = transform;
                    var rect = (RectTransform)Attach(typeof(RectTransform));
                    components.Remove(rect);
                    rect.TakeOver(old);
                    components[0] = rect;
                    old.destroyed = true;
                }
                return transform;
            }
            var component = Attach(componentType);
            // Only this pairing is added automatically. Unity also adds every component named by a
            // RequireComponent attribute on the added type.
            if (component is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null)
            {
                // An emitter always comes with its renderer.
                Attach(typeof(ParticleSystemRenderer));
            }
            if (component is MonoBehaviour mb && IsLive)
            {
                mb.Activate();
            }
            return component;
        }

        internal void EnsureRectTransform()
        {
            if (!(transform is RectTransform))
            {
                AddComponent(typeof(RectTransform));
            }
        }

        internal Component Attach(Type componentType)
        {
            var previous = Component.constructingFor;
            Component.constructingFor = this;
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(componentType, true)!;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
            finally
            {
                Component.constructingFor = previous;
            }
            component.gameObjectValue = this;
            components.Add(component);
            if (component is MonoBehaviour mb)
            {
                Engine.behaviours.Add(mb);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
            {
                if (c is T t && c)
                {
                    return t;
                }
            }
            return default!;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components)
            {
                if (c is T t && c)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        /// <summary>Components of this object and its descendants, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!go || (!includeInactive && !go.activeInHierarchy))
            {
                return;
            }
            list.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.children)
            {
                Collect(child.gameObject, includeInactive, list);
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parentValue)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default!;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            var t = transform;
            if (activeInHierarchy)
            {
                NotifyActivation(this, false);
            }
            t.parentValue?.children.Remove(t);
            t.parentValue = null;
            DestroyTree(this);
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    mb.Deactivate(true);
                    mb.SendDestroy();
                }
                c.destroyed = true;
                if (c is MonoBehaviour m)
                {
                    Engine.behaviours.Remove(m);
                }
            }
            foreach (var child in go.transform.children.ToArray())
            {
                DestroyTree(child.gameObject);
            }
            go.destroyed = true;
            Engine.gameObjects.Remove(go);
        }
    }

    /// <summary>A part attached to a GameObject.</summary>
    public class Component : Object
    {
        [ThreadStatic]
        internal static GameObject? constructingFor;

        internal GameObject gameObjectValue;

        public Component()
        {
            gameObjectValue = constructingFor!;
        }

        public GameObject gameObject => gameObjectValue;

        internal override Object NameOwner => gameObjectValue != null ? gameObjectValue : this;

        public Transform transform => gameObjectValue.transform;

        public T GetComponent<T>() => gameObjectValue.GetComponent<T>();

        public T[] GetComponents<T>() => gameObjectValue.GetComponents<T>();

        public T[] GetComponentsInChildren<T>() => gameObjectValue.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectValue.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObjectValue.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => gameObjectValue.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            if (this is MonoBehaviour mb)
            {
                mb.Deactivate(true);
                mb.SendDestroy();
                Engine.behaviours.Remove(mb);
            }
            destroyed = true;
            gameObjectValue?.components.Remove(this);
        }
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        internal bool enabledValue = true;

        /// <summary>Enables or disables; a MonoBehaviour on an active object gets OnEnable/OnDisable.</summary>
        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value)
                {
                    return;
                }
                enabledValue = value;
                if (this is MonoBehaviour mb && !destroyed && gameObject.IsLive)
                {
                    if (value)
                    {
                        mb.Activate();
                    }
                    else
                    {
                        mb.Deactivate(false);
                    }
                }
            }
        }

        public bool isActiveAndEnabled => enabledValue && !destroyed && gameObject.activeInHierarchy;
    }

    /// <summary>A scripted component: the engine sends it Awake, OnEnable, Start, the updates,
    /// OnDisable and OnDestroy by name, and runs its coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool enableSent;
        internal bool started;

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Engine.SendMessage(this, "Awake");
                if (destroyed || !gameObject.activeInHierarchy)
                {
                    return;
                }
            }
            if (enabledValue && !enableSent)
            {
                enableSent = true;
                Engine.SendMessage(this, "OnEnable");
            }
        }

        internal void Deactivate(bool stopCoroutines)
        {
            if (stopCoroutines)
            {
                StopAllCoroutines();
            }
            if (enableSent)
            {
                enableSent = false;
                Engine.SendMessage(this, "OnDisable");
            }
        }

        internal void SendDestroy()
        {
            if (awoken)
            {
                awoken = false;
                Engine.SendMessage(this, "OnDestroy");
            }
        }

        /// <summary>Starts a coroutine; it runs at once up to its first yield.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }
            if (!this || !gameObject.IsLive)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null!;
            }
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutines(this, routine);

        public void StopAllCoroutines() => Engine.StopCoroutines(this, null);
    }

    /// <summary>Position, rotation and scale of a GameObject, relative to its parent.</summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform? parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPositionValue;
        internal Quaternion localRotationValue = Quaternion.identity;
        internal Vector3 localScaleValue = Vector3.one;

        public Vector3 localPosition
        {
            get { return localPositionValue; }
            set { localPositionValue = value; }
        }

        public Quaternion localRotation
        {
            get { return localRotationValue; }
            set { localRotationValue = value.normalized; }
        }

        public Vector3 localScale
        {
            get { return localScaleValue; }
            set { localScaleValue = value; }
        }

        public Vector3 position
        {
            get { return parentValue != null ? parentValue.TransformPoint(localPositionValue) : localPositionValue; }
            set { localPositionValue = parentValue != null ? parentValue.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return parentValue != null ? parentValue.rotation * localRotationValue : localRotationValue; }
            set
            {
                localRotationValue = parentValue != null
                    ? (Quaternion.Inverse(parentValue.rotation) * value).normalized
                    : value.normalized;
            }
        }

        internal Vector3 lossyScale =>
            parentValue != null ? Vector3.Scale(parentValue.lossyScale, localScaleValue) : localScaleValue;

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Transform parent
        {
            get { return parentValue!; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.parentValue != null)
                {
                    t = t.parentValue;
                }
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentValue)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Moves the transform under a new parent (null for the root), keeping the world
        /// placement or the local one.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentValue))
            {
                return;
            }
            var worldPos = position;
            var worldRot = rotation;
            var worldScale = lossyScale;
            var was = gameObject.IsLive;
            AttachTo(parent);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                var ps = parentValue != null ? parentValue.lossyScale : Vector3.one;
                localScaleValue = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
            }
            var now = gameObject.IsLive;
            if (was != now)
            {
                GameObject.NotifyActivation(gameObject, now);
            }
        }

        internal void AttachTo(Transform? parent)
        {
            parentValue?.children.Remove(this);
            parentValue = parent;
            parent?.children.Add(this);
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        /// <summary>Takes over the place, placement and children of another transform of the same object.</summary>
        internal void TakeOver(Transform old)
        {
            localPositionValue = old.localPositionValue;
            localRotationValue = old.localRotationValue;
            localScaleValue = old.localScaleValue;
            parentValue = old.parentValue;
            if (parentValue != null)
            {
                parentValue.children[parentValue.children.IndexOf(old)] = this;
            }
            foreach (var child in old.children)
            {
                child.parentValue = this;
                children.Add(child);
            }
            old.children.Clear();
            old.parentValue = null;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = localPositionValue + localRotationValue * Vector3.Scale(localScaleValue, position);
            return parentValue != null ? parentValue.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = parentValue != null ? parentValue.InverseTransformPoint(position) : position;
            p = Quaternion.Inverse(localRotationValue) * (p - localPositionValue);
            return new Vector3(Div(p.x, localScaleValue.x), Div(p.y, localScaleValue.y), Div(p.z, localScaleValue.z));
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            var turn = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self)
            {
                localRotation = localRotationValue * turn;
            }
            else
            {
                rotation = turn * rotation;
            }
        }
    }

    /// <summary>
    /// A transform with a rectangle: anchors, pivot, size and anchored position. The anchored
    /// position is the pivot's offset from the point the anchors mark in the parent's rectangle;
    /// changing the rectangle keeps the anchored positions of it and of the rectangles below.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);
        private Vector2 sizeDeltaValue = new Vector2(100f, 100f);

        public Vector2 anchorMin
        {
            get { return anchorMinValue; }
            set { Change(() => anchorMinValue = value); }
        }

        public Vector2 anchorMax
        {
            get { return anchorMaxValue; }
            set { Change(() => anchorMaxValue = value); }
        }

        public Vector2 pivot
        {
            get { return pivotValue; }
            set { Change(() => pivotValue = value); }
        }

        public Vector2 sizeDelta
        {
            get { return sizeDeltaValue; }
            set { Change(() => sizeDeltaValue = value); }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                var anchor = AnchorPoint();
                return new Vector2(localPositionValue.x - anchor.x, localPositionValue.y - anchor.y);
            }
            set
            {
                var anchor = AnchorPoint();
                localPositionValue = new Vector3(value.x + anchor.x, value.y + anchor.y, localPositionValue.z);
            }
        }

        /// <summary>The rectangle in local space: size from sizeDelta plus the anchored share of the parent's size.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = parentValue is RectTransform p ? p.rect.size : Vector2.zero;
                var span = anchorMax - anchorMin;
                var size = sizeDelta + new Vector2(span.x * parentSize.x, span.y * parentSize.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Where in the parent's space the pivot sits at a zero anchored position.</summary>
        private Vector2 AnchorPoint()
        {
            if (!(parentValue is RectTransform p))
            {
                return Vector2.zero;
            }
            var r = p.rect;
            return new Vector2(
                r.x + r.width * (anchorMinValue.x + (anchorMaxValue.x - anchorMinValue.x) * pivotValue.x),
                r.y + r.height * (anchorMinValue.y + (anchorMaxValue.y - anchorMinValue.y) * pivotValue.y));
        }

        private void Change(Action change)
        {
            var kept = new List<(RectTransform Rect, Vector2 Position)>();
            Keep(this, kept);
            change();
            foreach (var (rect, position) in kept)
            {
                rect.anchoredPosition = position;
            }
        }

        private static void Keep(RectTransform rect, List<(RectTransform, Vector2)> kept)
        {
            kept.Add((rect, rect.anchoredPosition));
            foreach (var child in rect.children)
            {
                if (child is RectTransform r)
                {
                    Keep(r, kept);
                }
            }
        }
    }

    /// <summary>An engine object that lives outside any GameObject.</summary>
    public class ScriptableObject : Object
    {
        /// <summary>Creates an instance; Awake and OnEnable are sent like to a component.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        internal static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true)!;
            instance.name = "";
            Engine.SendMessage(instance, "Awake");
            Engine.SendMessage(instance, "OnEnable");
            return instance;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            Engine.SendMessage(this, "OnDisable");
            Engine.SendMessage(this, "OnDestroy");
            destroyed = true;
        }
    }
}
