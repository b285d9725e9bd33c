namespace System
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Primitives, enums, string, decimal, the date and time types and Guid, and Nullable of them.
        /// </summary>
        public static bool IsSimpleType(this Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid);
        }
    }
}
