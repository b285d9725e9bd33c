using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using VelraTro.Model;

namespace VelraTro.Mvc.Filters
{
    /// <summary>
    /// Limits an action or controller to the listed addresses, client programs (User-Agent products) and account
    /// types. Each list is comma-separated text, for example [AllowAccess(userAgents: "curl", accountTypes: "admin")].
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class AllowAccessAttribute : Attribute
    {
        public AllowAccessAttribute(string ipAddresses = null, string userAgents = null, string accountTypes = null)
        {
            AllowIPAddress = Split(ipAddresses).Select(IPAddress.Parse).ToList();
            AllowUserAgent = Split(userAgents).Select(ProductInfoHeaderValue.Parse).ToList();
            AccountTypes = Split(accountTypes).Select(type => new IdentityAccountType(type)).ToList();
        }

        public IEnumerable<IPAddress> AllowIPAddress { get; }

        public IEnumerable<ProductInfoHeaderValue> AllowUserAgent { get; }

        public IEnumerable<IdentityAccountType> AccountTypes { get; }

        private static string[] Split(string list) => (list ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
