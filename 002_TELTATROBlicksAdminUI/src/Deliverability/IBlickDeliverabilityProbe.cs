namespace TELTATRO.Blicks.Admin.UI.Deliverability;

/// <summary>Asks whether the Shell's own sources can deliver a package at a version or range.</summary>
public interface IBlickDeliverabilityProbe
{
    Task<DeliverabilityAnswer> CanDeliver(string packageID, string versionOrRange, CancellationToken cancellationToken = default);
}
