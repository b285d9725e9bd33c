namespace System
{
    /// <summary>
    /// Text formats that <see cref="ObjectExtensions.ToString(object, SerializerFormat)"/> writes.
    /// </summary>
    public enum SerializerFormat
    {
        Json
    }
}
