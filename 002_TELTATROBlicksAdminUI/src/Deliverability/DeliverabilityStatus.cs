namespace TELTATRO.Blicks.Admin.UI.Deliverability;

/// <summary>A probe's verdict; Indeterminate when the source could not be asked.</summary>
public enum DeliverabilityStatus
{
    Deliverable,
    NotDeliverable,
    Indeterminate,
}
