using System;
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

            return (T)Process(obj);

        }

        /// <summary>
        /// Processes the specified object.
        /// </summary>
        /// <param name="obj">The object to clone.</param>
        /// <returns></returns>
        static object Process(object obj)
        {
            if (obj == null) return null;
            var type = obj.GetType();

            // Handles string and value types
            if (type.IsValueType || type == typeof(string))
            {
                return obj;
            }

            // Special handling of array types
            if (type.IsArray)
            {
                var elemType = type.GetElementType();
                var source = obj as Array;
                var target = Array.CreateInstance(elemType, source.Length);
                for (int i = 0; i < source.Length; i++) {
                    target.SetValue(Process(source.GetValue(i)), i);
                }
                return Convert.ChangeType(target, obj.GetType());
            }

            if (type.IsClass)
            {
                object targetObj = Activator.CreateInstance(obj.GetType());
                FieldInfo[] fields = type.GetFields(BindingFlags.Public |
                                    BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (FieldInfo field in fields)
                {
                    object fieldValue = field.GetValue(obj);
                    if (fieldValue == null)
                        continue;

                    field.SetValue(targetObj, Process(fieldValue));
                }
                return targetObj;
            }
            throw new ArgumentException("Unknown type");
        }
    }
}
