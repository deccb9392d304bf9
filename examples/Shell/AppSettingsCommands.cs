/*
 * The host's commands behind the Admin UI's write forms, for this example: they write the
 * Shell's own appsettings.json. A real Shell stores its selection and shared platform wherever
 * it keeps its configuration, and rebuilds after a shared-package change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TELTATRO.Blicks.Admin.UI.Selection;
using TELTATRO.Blicks.Admin.UI.SharedPackages;
using TELTATRO.Blicks.Resolver.Manifest;

namespace TELTATRO.Blicks.Shell;

/// <summary>Stores a saved selection as Blicks:Selection, unless what is stored changed since the page read it.</summary>
internal sealed class AppSettingsSelectionCommands(string settingsFile, IConfiguration configuration) : IBlickSelectionCommands
{
    public Task<BlickSelectionSaveResult> Save(IReadOnlyList<DesiredBlickSelectionEntry> desired, SaveContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // The page sends the running selection it saw; a save over a selection stored since
            // then would silently undo it.
            var expected = WorkingSelectionCodec.Decode(context.ExpectedCurrent).Select(entry => (entry.BlickID.ToLowerInvariant(), entry.Version));
            var stored = AppSettingsFile.Read(settingsFile, "Selection").Select(entry => (entry.Key.ToLowerInvariant(), entry.Value));
            if (!expected.ToHashSet().SetEquals(stored))
            {
                return Task.FromResult(new BlickSelectionSaveResult(false, "The stored selection changed since the page was loaded."));
            }

            AppSettingsFile.Write(settingsFile, "Selection", desired.Select(entry => KeyValuePair.Create(entry.BlickID, entry.Version)), replace: true);
            // The page's running selection reads the configuration, so it sees the save at once.
            (configuration as IConfigurationRoot)?.Reload();
            return Task.FromResult(new BlickSelectionSaveResult(true, null));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return Task.FromResult(new BlickSelectionSaveResult(false, exception.Message));
        }
    }
}

/// <summary>Raises Blicks:SharedPlatform to the accepted packages; the Shell reads it at its next start.</summary>
internal sealed class AppSettingsSharedPackageCommands(string settingsFile) : ISharedPackageAcceptanceCommands
{
    public Task<SharedPackageAcceptanceResult> Accept(IReadOnlyList<ResolvedSharedPackage> packages, CancellationToken cancellationToken = default)
    {
        try
        {
            AppSettingsFile.Write(settingsFile, "SharedPlatform", packages.Select(package => KeyValuePair.Create(package.PackageID, package.Version)), replace: false);
            return Task.FromResult(new SharedPackageAcceptanceResult(true, null, null, settingsFile));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return Task.FromResult(new SharedPackageAcceptanceResult(false, exception.Message, null, settingsFile));
        }
    }
}

/// <summary>Reads and writes one id-to-version object under "Blicks" in appsettings.json.</summary>
internal static class AppSettingsFile
{
    public static Dictionary<string, string> Read(string settingsFile, string section) =>
        (Load(settingsFile)["Blicks"]?[section] as JsonObject ?? [])
            .ToDictionary(entry => entry.Key, entry => entry.Value?.GetValue<string>() ?? "");

    /// <summary>Sets the entries in the section, or replaces the section with them.</summary>
    public static void Write(string settingsFile, string section, IEnumerable<KeyValuePair<string, string>> entries, bool replace)
    {
        JsonObject root = Load(settingsFile);
        JsonObject blicks = root["Blicks"] as JsonObject ?? (JsonObject)(root["Blicks"] = new JsonObject());
        JsonObject target = !replace && blicks[section] is JsonObject existing ? existing : (JsonObject)(blicks[section] = new JsonObject());
        foreach ((string key, string value) in entries)
        {
            target[key] = value;
        }
        File.WriteAllText(settingsFile, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static JsonObject Load(string settingsFile) =>
        File.Exists(settingsFile) ? JsonNode.Parse(File.ReadAllText(settingsFile))?.AsObject() ?? [] : [];
}
