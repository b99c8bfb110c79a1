namespace BellaVia.Common
{
    /// <summary>
    /// Zero is the default member, so an unset rule value reads as an exemption rather than a
    /// block.
    /// </summary>
    public enum RuleType
    { 
        Exemption = 0,
        Block
    }
    
    public enum RuleEncodingType
    { 
        SearchString = 0,
        Hash
    }

    public enum UpdateTrack
    {
        acc = 0,
        prod
    }

    public enum OperationalState
    {
        Disabled = 0,
        WaitingForNetwork,
        Operational
    }

    public enum LogLevel
    {
        /// <summary>
        /// Levels rise with severity, so a threshold compare keeps this order and these values.
        /// </summary>
        TRACE = 0, DEBUG = 1, INFO = 2, WARN = 3, ERROR = 4, FATAL = 5
    }
}
