// Part of the stand-in of the Unity engine: GameObject (a scene object or a blank prefab).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool inScene;
        internal bool active = true;

        /// <summary>
        /// Unity gives a new GameObject a plain Transform; this stub gives it a RectTransform.
        /// </summary>
        public GameObject(string name) : this(name, new RectTransform(), true) { }

        internal GameObject(string name, Transform t, bool inScene)
        {
            this.name    = name;
            this.inScene = inScene;
            t.owner      = this;
            components.Add(t);
            if (inScene)
                EngineHost.objects.Add(this);
        }

        // not in the scene: never found nor updated; Instantiate puts a copy into the scene
        internal static GameObject CreatePrefab(string name) => new GameObject(name, new RectTransform(), false);

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active != value)
                EngineHost.ChangeActivation(this, () => active = value);
        }

        public void SetActiveRecursively(bool state) => EngineHost.ChangeActivation(this, () => SetTree(transform, state));

        static void SetTree(Transform t, bool state)
        {
            t.gameObject.active = state;
            foreach (var child in t.children)
                SetTree(child, state);
        }

        // the scene-less stand-in: a missing component is added
        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T found)
                    return found;
            // Unity returns null when no component of type T is on the object; this stub adds and
            // wakes one when T is a concrete component type, and returns default only for other
            // types.
            return typeof(Component).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract ? (T)(object)AddComponent(typeof(T)) : default;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        internal Component GetOrAdd(Type type) => components.FirstOrDefault(type.IsInstanceOfType) ?? AddComponent(type);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
                return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (inScene && c is MonoBehaviour mb)
                EngineHost.behaviours.Add(mb);
            EngineHost.Added(c);
            return c;
        }

        // an active scene object with that name, else a new root object of that name
        public static GameObject Find(string name) =>
            EngineHost.objects.FirstOrDefault(g => !g.destroyed && g.name == name && g.activeInHierarchy)
            ?? new GameObject(name, new RectTransform(), true);
    }
}
