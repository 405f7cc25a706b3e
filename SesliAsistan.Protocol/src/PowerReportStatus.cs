namespace SesliAsistan.Protocol;

/// <summary>
/// Client→Server <c>power-report</c> durumları. <see cref="PowerActions"/> ile karıştırmayın.
/// </summary>
public static class PowerReportStatus
{
    /// <summary>
    /// Statuses a client reports back after a power-command; a separate vocabulary from the
    /// actions, even where the meanings overlap.
    /// </summary>
    public const string NeedsConfirmation = "needs-confirmation";
    public const string CountingDown = "counting-down";
    public const string Cancelled = "cancelled";
    public const string Executing = "executing";
    public const string Failed = "failed";
}
