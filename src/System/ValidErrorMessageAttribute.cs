namespace System
{
    /// <summary>
    /// 验证时输出的全局错误提示信息
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class ValidErrorMessageAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ValidErrorMessageAttribute"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <exception cref="ArgumentNullException">message.</exception>
        public ValidErrorMessageAttribute(string message)
        {
            // Surrounding whitespace is removed once here, so readers get the trimmed message; a
            // null message throws, but an empty or blank one is accepted.
            this.Message = message?.Trim() ?? throw new ArgumentNullException(nameof(message));
        }

        /// <summary>
        /// Gets the message.
        /// </summary>
        public string Message { get; }
    }
}
