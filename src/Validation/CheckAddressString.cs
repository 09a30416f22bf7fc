/*
 * Checks that an address string is usable as a single IPv4 target, returning a localized error
 * message, or an empty string when it passes.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace PROXY.Validation
{
    public static class CheckAddressString
    {
        // returns empty string if valid
        // returns error text if invalid
        public static String GetError(String address)
        {
            Regex ipRegex = new Regex(@"^([\d]{1,3}\.){3}[\d]{1,3}$");

            if (String.IsNullOrEmpty(address))
            {
                return Resources.CommonResources.ValidationAddressIsEmpty;
            }

            // A DNS name must resolve to exactly one address and then passes; an IPv4 literal must
            // be four dot-separated groups of one to three digits, none above 255; names
            // classified as Basic or IPv6 get the invalid IPv4 message.
            var type = Uri.CheckHostName(address);

            if (type == UriHostNameType.Dns)
            {
                try
                {
                    // This is a live, blocking lookup, so the result depends on the resolver; a
                    // lookup failure maps to the does-not-resolve message.
                    var ip = Dns.GetHostAddresses(address);

                    if (ip.Length != 1)
                    {
                        return Resources.CommonResources.ValidationDoesNotResolveToOne;
                    }
                }
                catch (Exception)
                {
                    return Resources.CommonResources.ValdationDoesNotResolveToAny;
                }
            }

            if (type == UriHostNameType.IPv4)
            {
                if (!ipRegex.IsMatch(address) ||
                    address
                        .Split('.')
                        .SingleOrDefault((s) => int.Parse(s) > 255) != null)
                {
                    return Resources.CommonResources.ValidationInvalidIPv4;
                }
            }

            if (type == UriHostNameType.Basic || type == UriHostNameType.IPv6)
            {
                return Resources.CommonResources.ValidationInvalidIPv4;
            }

            return String.Empty;
        }
    }
}
