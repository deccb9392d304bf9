namespace TELTATRO.Blicks.Admin.UI.Deliverability;

/// <summary>Tri-state answer for whether a given source can deliver a given (version-of-)package; <see cref="SourceLocation"/> optionally tells where the answering source lives.</summary>
public sealed record DeliverabilityAnswer(DeliverabilityStatus Status, string SourceKind, string Detail = null, string SourceLocation = null)
{
    public static DeliverabilityAnswer Yes(string sourceKind, string sourceLocation = null) => new(DeliverabilityStatus.Deliverable, sourceKind, null, sourceLocation);

    public static DeliverabilityAnswer No(string sourceKind, string detail = null, string sourceLocation = null) => new(DeliverabilityStatus.NotDeliverable, sourceKind, detail, sourceLocation);

    public static DeliverabilityAnswer Unknown(string sourceKind, string detail = null, string sourceLocation = null) => new(DeliverabilityStatus.Indeterminate, sourceKind, detail, sourceLocation);
}
