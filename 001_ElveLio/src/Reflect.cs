/*
 * Reads and writes instance members by name through reflection, covering public and non-public
 * properties and fields, with every exception swallowed.
 */
using System;
using System.Reflection;

namespace ElveLio
{
    internal static class Reflect
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static bool TryRead(object instance, string name, out object value)
        {
            value = null;
            if (instance == null)
                return false;
            try
            {
                // A property with the name wins over a field. A member that is found reports true
                // even when its value is null.
                var property = instance.GetType().GetProperty(name, Members);
                if (property != null) { value = property.GetValue(instance, null); return true; }
                var field = instance.GetType().GetField(name, Members);
                if (field != null) { value = field.GetValue(instance); return true; }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        public static void Write(object instance, string name, object value)
        {
            if (instance == null)
                return;
            try
            {
                var type = instance.GetType();
                var property = type.GetProperty(name, Members);
                // A read-only property falls through to a field of the same name. A missing member
                // or a throwing setter leaves the instance unchanged.
                if (property != null && property.CanWrite) { property.SetValue(instance, value, null); return; }
                type.GetField(name, Members)?.SetValue(instance, value);
            }
            catch (Exception)
            {
            }
        }
    }
}
