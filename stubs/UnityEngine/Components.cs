// Part of the stand-in of the Unity engine: Component, Behaviour, MonoBehaviour and ScriptableObject.
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        // a component's name is its GameObject's name
        public override string name
        {
            get => owner.name;
            set => owner.name = value;
        }

    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                    return;
                isEnabled = value;
                if (value && awoken && owner.activeInHierarchy)
                    EngineHost.Message(this, "OnEnable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.done = true;
        }
    }

    public class ScriptableObject : Object
    {

        // _fill runs before Awake and OnEnable (Resources.Load fills the object from its data)
        internal static ScriptableObject CreateInstance(Type type, Action<object> fill)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            fill(o);
            EngineHost.Message(o, "Awake");
            EngineHost.Message(o, "OnEnable");
            return o;
        }
    }
}
