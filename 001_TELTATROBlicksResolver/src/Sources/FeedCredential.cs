/*
 * Holds an optional username and password for one feed, where an empty or missing pair counts as
 * anonymous, and printing the record shows the username but masks any non-null password.
 */
namespace TELTATRO.Blicks.Resolver.Sources;

/// <summary>
/// Blick-free credential for a feed. Mirrors the shape of NuGet's
/// <see cref="NuGet.Configuration.PackageSourceCredential"/> without depending
/// on the NuGet.Configuration namespace at the type-system boundary.
/// </summary>
public sealed record FeedCredential(
    string? Username = null,
    string? Password = null,
    bool   IsPasswordClearText = true)
{
    /// <summary>True when both username and password are absent.</summary>
    public bool IsAnonymous => string.IsNullOrEmpty(Username) && string.IsNullOrEmpty(Password);

    /// <summary>Prints the members with the password masked.</summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Username = ").Append(Username == null ? "null" : "\"" + Username + "\"");
        // A null password still prints as null, so output shows whether one was set without
        // revealing it.
        builder.Append(", Password = ").Append(Password == null ? "null" : "\"***\"");
        builder.Append(", IsPasswordClearText = ").Append(IsPasswordClearText);
        return true;
    }
}
