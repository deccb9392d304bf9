namespace TELTATRO.Blicks.Admin.UI.Registry;

/// <summary>Whether a lookup found the Blick, learned it does not exist, or could not ask.</summary>
public enum BlickLookupStatus
{
    Found,
    NotFound,
    Unreachable,
}
