using System.Collections;
using System.ComponentModel;
using System.Globalization;
using VelraTro.Json;

namespace System
{
    /// <summary>
    /// Helpers on values of any type.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// The value as text in the given format; JSON uses the Web API reply shape, so 5 gives 5 and "a" gives "a" quoted.
        /// </summary>
        public static string ToString(this object value, SerializerFormat format) => value.ToString(Constant.WebApiSerializerOptions);

        /// <summary>
        /// Not null; a string also not blank; a sequence also not empty.
        /// </summary>
        public static bool HasVal<T>(this T value) => value switch
        {
            null => false,
            string text => !string.IsNullOrWhiteSpace(text),
            IEnumerable sequence => sequence.GetEnumerator().MoveNext(),
            _ => true
        };

        /// <summary>
        /// Runs the action on the value and returns the value.
        /// </summary>
        public static T Also<T>(this T value, Action<T> action)
        {
            action(value);
            return value;
        }

        /// <summary>
        /// The text converted to the type, nullable and enum types included.
        /// </summary>
        public static object ChangeType(this string value, Type type) => TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);

        public static DateTime ToDateTime(this object value) => Convert.ToDateTime(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// The class the exception was thrown in, else the exception's own type.
        /// </summary>
        public static Type GetPrimaryClassType(this Exception exception) => exception.TargetSite?.DeclaringType ?? exception.GetType();
    }
}
