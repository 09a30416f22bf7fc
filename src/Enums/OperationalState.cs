namespace PROXY.Enums {

    /// <summary>
    /// The operational states of the broadcast proxy
    /// </summary>
    public enum OperationalState {
        Disabled,
        NotConfigured,
        Checking,
        LocalNetmanRunning,
        TargetNotReachable,
        Working
    }
}
