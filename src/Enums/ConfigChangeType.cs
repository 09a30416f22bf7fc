using System;

namespace PROXY.Enums {

    /// <summary>
    /// The parts of the config that an update changed
    /// </summary>
    [Flags]
    public enum ConfigChangeType {
        None = 0,
        IPAddressChange = 1,
        CultureChange = 2,
        LogLevelChange = 4
    }
}
