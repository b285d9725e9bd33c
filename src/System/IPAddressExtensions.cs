using System.Linq;
using System.Net;

namespace System
{
    public static class IPAddressExtensions
    {
        private static readonly char[] RuleSeparators = new[] { ',', '，', ';', '；' };

        /// <summary>
        /// True when the address is one of the rule's entries: an address or a CIDR range such as 10.0.0.0/8.
        /// IPv4-mapped IPv6 addresses compare as IPv4. A malformed entry throws FormatException.
        /// </summary>
        public static bool IsMatch(this IPAddress address, string rules)
        {
            var current = address.Normalize();
            return rules.Split(RuleSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(rule => rule.Contains('/') ? IPNetwork.Parse(rule).Contains(current) : IPAddress.Parse(rule).Normalize().Equals(current));
        }

        /// <summary>
        /// An IPv4-mapped IPv6 address as IPv4; any other address as it is.
        /// </summary>
        internal static IPAddress Normalize(this IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
    }
}
