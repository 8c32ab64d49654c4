using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityQuickSheet
{
    public class Cloner
    {
        /// <summary>
        /// Deep copies the specified object.
        /// </summary>
        /// <typeparam name="T">Type of object the be cloned</typeparam>
        /// <param name="obj">The object to be cloned</param>
        /// <returns>A cloned object of specified type</returns>
        public static T DeepCopy<T>(T obj)
        {
            if (obj == null)
			{
                throw new ArgumentNullException("Object cannot be null");
            }

            // Keys compare by reference, so an object reached twice, or through a cycle, maps to a
            // single copy.
            return (T)Process(obj, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));

        }

        /// <summary>
        /// Processes the specified object.
        /// </summary>
        /// <param name="obj">The object to clone.</param>
        /// <param name="copies">The copies made so far by their originals: an object met again gets the same copy.</param>
        /// <returns></returns>
        static object Process(object obj, Dictionary<object, object> copies)
        {
            if (obj == null) return null;
            var type = obj.GetType();

            // Handles string and value types
            if (type.IsValueType || type == typeof(string))
            {
                // Structs are returned as they are, so reference fields inside them stay shared
                // with the original.
                return obj;
            }

            object copy;
            if (copies.TryGetValue(obj, out copy))
            {
                return copy;
            }

            // Special handling of array types
            if (type.IsArray)
            {
                var source = obj as Array;
                var target = (Array)source.Clone();
                // Registered before the elements are copied, so an element pointing back at this
                // array gets the copy.
                copies[obj] = target;
                var index = new int[source.Rank];
                for (int i = 0; i < source.Length; i++) {
                    int rest = i;
                    // Turns the flat position into per-dimension indices, last dimension fastest:
                    // in a 2x3 array, i = 4 gives [1,1].
                    for (int d = source.Rank - 1; d >= 0; d--) {
                        index[d] = source.GetLowerBound(d) + rest % source.GetLength(d);
                        rest /= source.GetLength(d);
                    }
                    target.SetValue(Process(source.GetValue(index), copies), index);
                }
                return Convert.ChangeType(target, obj.GetType());
            }

            if (type.IsClass)
            {
                // Needs a parameterless constructor.
                object targetObj = Activator.CreateInstance(obj.GetType());
                copies[obj] = targetObj;
                var fields = new List<FieldInfo>();
                // DeclaredOnly per level, walking up the bases, also picks up private fields
                // declared in base classes.
                for (Type t = type; t != null; t = t.BaseType)
                    fields.AddRange(t.GetFields(BindingFlags.Public |
                                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
                foreach (FieldInfo field in fields)
                {
                    object fieldValue = field.GetValue(obj);
                    if (fieldValue == null)
                    {
                        field.SetValue(targetObj, null);
                        continue;
                    }

                    field.SetValue(targetObj, Process(fieldValue, copies));
                }
                return targetObj;
            }
            throw new ArgumentException("Unknown type");
        }
    }
}
