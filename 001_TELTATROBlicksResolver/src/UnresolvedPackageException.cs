namespace TELTATRO.Blicks.Resolver;

/// <summary>
/// Thrown when a Blick declares a third-party package that no configured source delivers and
/// that the Blick does not ship itself. The message names every such package and the fixes.
/// </summary>
public sealed class UnresolvedPackageException : Exception
{
    public UnresolvedPackageException(string message) : base(message)
    {
    }
}
