namespace TELTATRO.Blicks.Resolver;

/// <summary>Thrown when Blick resolution fails due to an unexpected condition.</summary>
public sealed class BlickResolutionException : Exception
{
    /// <summary>
    /// Message-only form, for failures detected directly with no underlying exception to wrap.
    /// </summary>
    public BlickResolutionException(string message) : base(message) { }
    /// <summary>
    /// Wraps the causing exception so callers still see the original failure and stack trace.
    /// </summary>
    public BlickResolutionException(string message, Exception innerException) : base(message, innerException) { }
}
