namespace VelraTro.Model
{
    /// <summary>
    /// Whether something exists, with the message for each outcome.
    /// </summary>
    public class Exists
    {
        public bool Value { get; set; }

        public string True { get; set; }

        public string False { get; set; }
    }

    public class ValueResponse<T>
    {
        public T Value { get; set; }
    }
}
