using System.ComponentModel.DataAnnotations;
using PROXY.Model;

namespace PROXY.Validation
{
    public class IPAddressAttribute : ValidationAttribute
    {
        /// <summary>
        /// Check if string IP address contains valid IPv4 address
        /// </summary>
        /// <param name="value"></param>
        /// <param name="validationContext"></param>
        /// <returns></returns>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Validates the owning NetmanConfig's Address rather than the value passed in, so the
            // attribute is only usable on NetmanConfig members.
            NetmanConfig netmanConfig = (NetmanConfig)validationContext.ObjectInstance;
            var error = CheckAddressString.GetError(netmanConfig.Address);
            if (!string.IsNullOrWhiteSpace(error))
            {
                return new ValidationResult(error);
            }

            return ValidationResult.Success;
        }
    }
}
