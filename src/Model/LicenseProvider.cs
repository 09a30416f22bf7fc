using PROXY.Enums;
using System;

namespace PROXY.Model {

    /// <summary>
    /// Holds the licence status shown in the interface; symbol and style are icon and display class
    /// names paired with each state.
    /// </summary>
    public class LicenseProvider {

        /// <summary>
        /// Starts as NoLicense with its own symbol and style.
        /// </summary>
        public LicenseProvider() {
            LicenseState = LicenseState.NoLicense;
            LicenseInfo = "";
            LicenseInfoSymbol = "fas fa-times-circle";
            LicenseInfoStyle = "text-danger";
            // The computer ID is the machine name, fixed for the lifetime of this object.
            ComputerId = Environment.MachineName;
            OrderLink = string.Empty;
            // Both keys start empty rather than null so they can be bound and compared without
            // null checks.
            ActivationKey = ComputerKey = string.Empty;                
        }

        public string ActivationKey { get; set; }
        public string ComputerKey { get; set; }

        /// <summary>
        /// Returns the current license state
        /// </summary>
        public LicenseState LicenseState { get; private set; }

        /// <summary>
        /// Returns a license info
        /// </summary>
        public string? LicenseInfo { get; private set; }

        /// <summary>
        /// A symbol that represents the current operational state
        /// </summary>
        public string LicenseInfoSymbol { get; private set; }

        /// <summary>
        /// A style class that represents the current operational state
        /// </summary>
        public string LicenseInfoStyle { get; private set; }

        /// <summary>
        /// Returns the computer ID which represents this computer
        /// </summary>
        public string ComputerId { get; }

        /// <summary>
        /// Returns a link that can be used to get the license key
        /// </summary>
        public string OrderLink { get; set; }

        /// <summary>
        /// Determines the current license state and sets properties accordingly
        /// </summary>
        /// <param name="licenseInfo">Readable license info</param>
        public void SetLicenseState(LicenseState newState, string? licenseInfo, double daysLeft = 0) {
            // States without a case keep the symbol and style from the previous call, while
            // LicenseInfo and LicenseState are still replaced.
            switch (newState) {
                case LicenseState.FailedToActivate:
                    LicenseInfoSymbol = "fas fa-times-circle";
                    LicenseInfoStyle = "text-danger";
                    break;
                case LicenseState.NoLicense:
                    LicenseInfoSymbol = "fas fa-times-circle";
                    LicenseInfoStyle = "text-danger";
                    break;
                case LicenseState.TrialLicense:
                    // Fewer than four days left shows a warning; for example 3.5 days warns and
                    // exactly 4 shows success. The default of 0 means a trial without daysLeft
                    // always warns.
                    if (daysLeft < 4) {
                        LicenseInfoSymbol = "fas fa-exclamation-triangle";
                        LicenseInfoStyle = "text-warning";
                    } else {
                        LicenseInfoSymbol = "fas fa-check-circle";
                        LicenseInfoStyle = "text-success";
                    }
                    break;
                case LicenseState.PermanentLicense:
                    LicenseInfoSymbol = "fas fa-check-circle";
                    LicenseInfoStyle = "text-success";
                    break;
            }

            // The info text is replaced even when null, so a call without info clears the previous
            // text.
            LicenseInfo = licenseInfo;
            LicenseState = newState;            
        }
    }
}
