namespace PROXY.Enums {

    /// <summary>
    /// The states of the licence
    /// </summary>
    public enum LicenseState {
        NoLicense,
        FailedToActivate,
        TrialLicense,
        PermanentLicense
    }
}
