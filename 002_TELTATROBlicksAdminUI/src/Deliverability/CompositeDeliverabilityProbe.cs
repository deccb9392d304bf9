namespace TELTATRO.Blicks.Admin.UI.Deliverability;

/// <summary>Probes several configured sources in order and returns the first answer that says the candidate is deliverable. When no source has it, reports <see cref="DeliverabilityStatus.Indeterminate"/> if at least one source could not be reached, otherwise a definitive refusal; implements <see cref="IBlickDeliverabilityProbe"/>.</summary>
public sealed class CompositeDeliverabilityProbe : IBlickDeliverabilityProbe
{
    readonly IReadOnlyList<IBlickDeliverabilityProbe> _probes;

    public CompositeDeliverabilityProbe(IReadOnlyList<IBlickDeliverabilityProbe> probes) => _probes = probes;

    public async Task<DeliverabilityAnswer> CanDeliver(string packageID, string versionOrRange, CancellationToken cancellationToken = default)
    {
        var answers = new List<DeliverabilityAnswer>();

        foreach(var probe in _probes)
        {
            var answer = await probe.CanDeliver(packageID, versionOrRange, cancellationToken);

            //Found somewhere → done
            if(answer.Status == DeliverabilityStatus.Deliverable) return answer;
            answers.Add(answer);
        }

        //No sources configured at all → nothing to assert
        if(answers.Count == 0) return DeliverabilityAnswer.Unknown("no sources configured", "No deliverability sources were configured to probe.");

        //Nothing found anywhere; report "indeterminate" if at least one source couldn't be reached, so a transient network error isn't taken as a confirmed refusal
        var sourcesSummary = string.Join("; ", answers.Select(answer => answer.SourceKind + (string.IsNullOrWhiteSpace(answer.SourceLocation) ? "" : " (" + answer.SourceLocation + ")")));
        var kindsSummary = string.Join(", ", answers.Select(answer => answer.SourceKind).Distinct());
        var sourceLocation = answers.Count == 1 ? answers[0].SourceLocation : null;

        return answers.Any(answer => answer.Status == DeliverabilityStatus.Indeterminate) ? DeliverabilityAnswer.Unknown(kindsSummary, $"Not confirmed deliverable from any of: {sourcesSummary}. At least one source could not be reached, so this is not a confirmed refusal.", sourceLocation) : DeliverabilityAnswer.No(kindsSummary, $"Not deliverable from any of: {sourcesSummary}.", sourceLocation);
    }
}
