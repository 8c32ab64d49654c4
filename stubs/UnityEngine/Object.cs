// Part of the stand-in of the Unity engine: UnityEngine.Object (fake null after Destroy, Instantiate, Destroy, FindObjectOfType).
using System;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // a destroyed object compares equal to null, as in Unity
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        // a GameObject (the scripts instantiate nothing else) is deep-copied into the scene
        public static T Instantiate<T>(T original) where T : Object
        {
            if (!(original is GameObject go) || go.destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)(Object)EngineHost.Clone(go);
        }

        // takes effect at the end of the frame
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
                EngineHost.pendingDestroy.Add(obj);
        }

        public static T FindObjectOfType<T>() where T : Object => (T)EngineHost.FindObjectOfType(typeof(T));
    }
}
