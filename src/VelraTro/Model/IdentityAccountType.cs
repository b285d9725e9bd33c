namespace VelraTro.Model
{
    /// <summary>
    /// An account type, as the account-type claim names it; equal when the texts are equal.
    /// </summary>
    public class IdentityAccountType
    {
        private readonly string _value;

        public IdentityAccountType(string value)
        {
            _value = value;
        }

        public override string ToString() => _value;

        public override bool Equals(object obj) => obj is IdentityAccountType other && string.Equals(_value, other._value);

        public override int GetHashCode() => _value?.GetHashCode() ?? 0;
    }
}
