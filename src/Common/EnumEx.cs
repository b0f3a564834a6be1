/*
 * Enum helpers. GetAll lists a type's values in the order Enum.GetValues returns them, and
 * GetDescription reads a DescriptionAttribute from the value's field by reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Ixvotor.Core.Common
{
    public static class EnumEx
    {
        public static IEnumerable<T> GetAll<T>() where T : struct
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

        /// <summary>
        /// The value's Description text, else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var name = value.ToString();
            // A combined flags value or an unnamed number has no field of that name, so GetField
            // gives null and the plain ToString text is returned.
            var field = value.GetType().GetField(name);
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }
    }
}
