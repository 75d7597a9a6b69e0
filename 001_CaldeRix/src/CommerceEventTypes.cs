/// <summary>
/// Fixed string names for commerce events: sales, renewals, refunds, chargebacks, cancellations,
/// tests and ignored ones.
/// </summary>
public static class CommerceEventTypes
{
    public const string Sale = "Sale";
    public const string Renewal = "Renewal";
    public const string Refund = "Refund";
    public const string Chargeback = "Chargeback";
    public const string Cancellation = "Cancellation";
    public const string Test = "Test";
    public const string Ignored = "Ignored";
}
