namespace TELTATRO.Blicks.Contracts.Registry.Integrity;

/// <summary>
/// Thrown when a package's bytes do not match the hash its source published, or when a hash was
/// required and none was published. A tampered package is never run, so callers let it end the
/// run instead of skipping the entry.
/// </summary>
public sealed class BlickHashMismatchException : Exception
{
    public BlickHashMismatchException(string message) : base(message)
    {
    }
}
