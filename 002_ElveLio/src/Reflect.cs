/*
 * Reads and writes a named instance member by reflection, trying a property before a field of the
 * same name and looking at public and non-public members. Errors during lookup or access are
 * swallowed: TryRead then returns false, and Write does nothing.
 */
using System;
using System.Reflection;

namespace ElveLio
{
    internal static class Reflect
    {
        /// <summary>
        /// There is no Static flag, so static members are never found.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Public |
                                             BindingFlags.NonPublic |
                                             BindingFlags.Instance;

        /// <summary>
        /// Returns true with the value, which may be null, when a property or field was found and
        /// read. A null instance, a missing member or an exception gives false.
        /// </summary>
        public static bool TryRead(object instance, string name,
                                   out object value)
        {
            value = null;
            if (instance == null)
            {
                return false;
            }
            try
            {
                var property = instance.GetType()
                    .GetProperty(name, Members);
                if (property != null)
                {
                    value = property.GetValue(instance, null);
                    return true;
                }
                var field = instance.GetType().GetField(name, Members);
                if (field != null)
                {
                    value = field.GetValue(instance);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static void Write(object instance, string name, object value)
        {
            if (instance == null)
            {
                return;
            }
            try
            {
                var type = instance.GetType();
                var property = type.GetProperty(name, Members);
                // A read-only property falls through to a field of the same name; if there is
                // neither, the write is dropped.
                if (property != null && property.CanWrite)
                {
                    property.SetValue(instance, value, null);
                    return;
                }
                type.GetField(name, Members)?.SetValue(instance, value);
            }
            catch (Exception)
            {
            }
        }
    }
}
