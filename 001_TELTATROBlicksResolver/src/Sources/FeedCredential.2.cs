using System.Text;

namespace TELTATRO.Blicks.Resolver.Sources;

/// <summary>
/// Credentials for a private NuGet feed (used when a configured feed source
/// has username / clearTextPassword entries).
/// </summary>
public sealed record FeedCredential(
    string? Username = null,
    string? Password = null,
    bool IsPasswordClearText = true)
{
    /// <summary>
    /// Anonymous only when both are null or empty; a username with no password still counts as
    /// credentials.
    /// </summary>
    public bool IsAnonymous => string.IsNullOrEmpty(Username) && string.IsNullOrEmpty(Password);

    /// <summary>
    /// Replaces the record's generated PrintMembers, so ToString never shows the password; a null
    /// password still prints as null, any other value as "***".
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Username = ").Append(Username == null ? "null" : "\"" + Username + "\"");
        builder.Append(", Password = ").Append(Password == null ? "null" : "\"***\"");
        builder.Append(", IsPasswordClearText = ").Append(IsPasswordClearText);
        return true;
    }
}
