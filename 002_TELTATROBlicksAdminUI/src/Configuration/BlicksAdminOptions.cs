namespace TELTATRO.Blicks.Admin.UI.Configuration;

/// <summary>Deployment settings for the embeddable Admin UI, bound from configuration.</summary>
public sealed class BlicksAdminOptions
{
    public const string SectionName = "BlicksAdmin";

    /// <summary>Master switch, off unless something needs the Admin UI.</summary>
    public bool Enabled { get; set; }

    ///<summary>Base URL of the registry the Admin UI talks to.</summary>
    public string RegistryBaseURL { get; set; }

    ///<summary>Admin API key for calls to the registry.</summary>
    public string RegistryAPIKey { get; set; }

    ///<summary>Endpoint name this client app uses towards the registry.</summary>
    public string AppName { get; set; }

    /// <summary>Public URL of the registry console, which may differ from <see cref="RegistryBaseURL"/>.</summary>
    public string RegistryConsoleURL { get; set; }

    /// <summary>Whether candidate-version selection is allowed; false by default.</summary>
    public bool AllowCandidateSelections { get; set; }
}
