using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;
using PROXY.Enums;
using PROXY.Resources;
using PROXY.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Text.Json.Serialization;
using System.Threading;

namespace PROXY.Model {

    /// <summary>
    /// Represents a netman config, which is stored in the config folder as config.json
    /// </summary>
    public class NetmanConfig {
        /// <summary>
        /// Class constructor
        /// </summary>
        public NetmanConfig() {
            // The default culture follows the thread culture and may be a language other than the
            // two offered in Cultures.
            Culture = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            LogLevel = LogLevel.Information;
        }

        [IPAddress]
        [Required]
        [StringLength(25, MinimumLength = 7)]
        public string Address { get; set; }
        
        
        /// <summary>
        /// Specifies the culture that most be used by this netman instance
        /// </summary>
        public string Culture { get; set; }
        
        /// <summary>
        /// Returns a list of supported cultures
        /// </summary>
        [JsonIgnore]
        public List<SelectListItem> Cultures { get; } = new List<SelectListItem> {
            new SelectListItem { Value = "en", Text = CommonResources.English },
            new SelectListItem { Value = "de", Text = CommonResources.German }
        };

        /// <summary>
        /// Computer keys were provided by the user
        /// </summary>
        public bool ComputerKeyProvided { get; set; }

        /// <summary>
        /// The minimum level for logs - which defaults to information
        /// </summary>
        public LogLevel LogLevel { get; set; }

        /// <summary>
        /// Values are the enum names, so a posted selection binds back to LogLevel by name.
        /// </summary>
        [JsonIgnore]
        public List<SelectListItem> LogLevels { get; } = new List<SelectListItem> {
            new SelectListItem { Value = LogLevel.Trace.ToString(), Text = "Trace" },
            new SelectListItem { Value = LogLevel.Debug.ToString(), Text = "Debug" },
            new SelectListItem { Value = LogLevel.Information.ToString(), Text = "Information (Default)" },
            new SelectListItem { Value = LogLevel.Warning.ToString(), Text = "Warning" },
            new SelectListItem { Value = LogLevel.Error.ToString(), Text = "Error" },            
        };

        /// <summary>
        /// Returns IP address to use
        /// </summary>
        [JsonIgnore]
        public IPAddress IPAddress {
            // Yields IPAddress.None when the address cannot be used, rather than throwing, except
            // that parsing below may throw.
            get { //Determine whether an IPv4 or an host name was specified

                // Returns Unknown for null or empty input, which then falls through to
                // IPAddress.None.
                UriHostNameType addressType = Uri.CheckHostName(Address);

                if (addressType == UriHostNameType.Dns) {                    
                    try {
                        IPAddress[] addresses = System.Net.Dns.GetHostAddresses(Address);
                        // A name resolving to none or to several addresses is treated as unusable
                        // and gives IPAddress.None.
                        if (addresses.Length == 1) {
                            // Mapped to IPv4 so that an IPv4-mapped IPv6 result comes back in IPv4
                            // form.
                            return addresses[0].MapToIPv4();
                        }
                    } catch (Exception) {                        
                        // Resolution failure is swallowed; the type is Dns, so the IPv4 branch is
                        // skipped and None is returned.
                        ;
                    }
                }

                if (addressType == UriHostNameType.IPv4) {
                    return System.Net.IPAddress.Parse(Address);
                }

                return System.Net.IPAddress.None;
            }
        }

        /// <summary>
        /// Updates the given fields with values from the new config
        /// </summary>
        public ConfigChangeType Update(NetmanConfig newConfig) {
            // Flags are combined, so the caller can react to several changes from one update.
            ConfigChangeType retVal = ConfigChangeType.None;
            if (Address != newConfig.Address) {
                Address = newConfig.Address;
                retVal |= ConfigChangeType.IPAddressChange;
            }

            if (Culture != newConfig.Culture) {
                Culture = newConfig.Culture;
                retVal |= ConfigChangeType.CultureChange;
            }            

            // ComputerKeyProvided is not copied or reported by this method.
            if (LogLevel != newConfig.LogLevel) { 
                LogLevel = newConfig.LogLevel;
                retVal |= ConfigChangeType.LogLevelChange;
            }
            
            return retVal;
        }
    }
}
