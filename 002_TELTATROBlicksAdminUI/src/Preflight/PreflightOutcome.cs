namespace TELTATRO.Blicks.Admin.UI.Preflight;

/// <summary>A preflight's graded verdict.</summary>
public enum PreflightOutcome
{
    OK,
    Unverifiable,
    WouldBeRefused,
}

/// <summary>Why a preflight refused a candidate; <see cref="None"/> for OK and Unverifiable.</summary>
public enum PreflightRefusalReason
{
    None,
    TargetIsScratchCandidate,
    TargetVersionMalformed,
    TargetIsYanked,
    CandidateNotAllowedByPolicy,
    TargetVersionNotFound,
    TargetNotDeliverable,
    DependencyMismatch,
    DependencyNotDeliverable,
}
