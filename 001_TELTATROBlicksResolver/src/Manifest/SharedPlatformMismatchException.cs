/*
 * An exception whose message is meant to carry each shared-platform mismatch's remediation text;
 * it adds no data beyond that message.
 */
namespace TELTATRO.Blicks.Resolver.Manifest;

/// <summary>
/// Thrown when a Blick declares a shared-platform package the Shell's platform manifest does
/// not satisfy. The message carries every mismatch as a concrete, actionable remediation
/// sentence.
/// </summary>
public sealed class SharedPlatformMismatchException : Exception
{
    public SharedPlatformMismatchException(string message) : base(message)
    {
    }
}
