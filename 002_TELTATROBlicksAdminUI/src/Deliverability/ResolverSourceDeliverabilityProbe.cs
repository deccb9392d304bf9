namespace TELTATRO.Blicks.Admin.UI.Deliverability;

using TELTATRO.Blicks.Resolver.Sources;
using TELTATRO.Common.Logging;

/// <summary>Probes one <see cref="BlickSource"/> through its <c>Exists</c> check; implements <see cref="IBlickDeliverabilityProbe"/>, reporting <see cref="DeliverabilityStatus.Indeterminate"/> when the source can't be reached.</summary>
public sealed class ResolverSourceDeliverabilityProbe : IBlickDeliverabilityProbe
{
    readonly BlickSource _source;
    readonly string _sourceKind;
    readonly string _sourceLocation;
    readonly string _cacheDirectory;
    readonly IErrorLogger _logger;

    public ResolverSourceDeliverabilityProbe(BlickSource source, string sourceKind, string cacheDirectory, IErrorLogger logger, string sourceLocation = null)
    {
        _source = source;
        _sourceKind = sourceKind;
        _cacheDirectory = cacheDirectory;
        _logger = logger;
        _sourceLocation = sourceLocation;
    }

    public async Task<DeliverabilityAnswer> CanDeliver(string packageID, string versionOrRange, CancellationToken cancellationToken = default)
    {
        try
        {
            var exists = await _source.Exists(packageID, versionOrRange, true, true, true, _cacheDirectory, cancellationToken);

            //Found or not are both definitive answers
            return exists ? DeliverabilityAnswer.Yes(_sourceKind, _sourceLocation) : DeliverabilityAnswer.No(_sourceKind, sourceLocation: _sourceLocation);
        }
        catch(Exception ex) when(ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            //The source couldn't be reached → indeterminate (a warning, not a confirmed refusal)
            _logger.AddWarningToErrorLog($"[Deliverability] Probe for {packageID}@{versionOrRange} against {_sourceKind} failed ({ex.Message}) — showing indeterminate.", LogMetaData.None);
            return DeliverabilityAnswer.Unknown(_sourceKind, "The resolver source could not be reached.", _sourceLocation);
        }
    }
}
