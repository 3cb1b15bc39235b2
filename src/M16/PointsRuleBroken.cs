namespace MelbeMex.Transport.CE.Core.M16
{
    /// <summary>
    /// Notify local client that a rule has been broken with the apropriate
    /// points given for the rule.
    /// </summary>
    public delegate void DriverPointsRuleBroken(int ruleId, int points);

    /// <summary>
    /// Notify server that a rule has been broken with the apropriate
    /// points given for the rule.
    /// </summary>
    public delegate void DriverPointsServerRuleBroken(int ruleId, int points,
        System.DateTime gpsTime, string location, int output1, int output2);

    /// <summary>
    /// Sent when a group's points rule set changes version.
    /// </summary>
    public delegate void DriverPointsVersionChanged(int groupId, int major, int minor);

    /// <summary>
    /// Notify Client that the trailers have been changed and the new list is
    /// now set.
    /// </summary>
    public delegate void CurrentTrailersDelegate(System.Collections.Generic.List<string> trailers);
}
