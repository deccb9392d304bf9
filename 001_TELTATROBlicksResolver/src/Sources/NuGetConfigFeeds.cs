/*
 * Builds one FeedSource for each enabled package source in the NuGet configuration found from
 * rootPath, copying any stored credential. Plain-HTTP sources are skipped with a warning.
 */
using TELTATRO.Common.Logging;
using NuGet.Configuration;

namespace TELTATRO.Blicks.Resolver.Sources;

public static class NuGetConfigFeeds
{
    public static List<FeedSource> Load(string rootPath, IErrorLogger logger, bool requireHashWhenAbsent)
    {
        var settings = Settings.LoadDefaultSettings(rootPath);
        var provider = new PackageSourceProvider(settings);
        var enabled  = provider.LoadPackageSources().Where(packageSource => packageSource.IsEnabled);
        var feeds    = new List<FeedSource>();

        foreach (var source in enabled)
        {
            if (source.Source.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                logger.AddWarningToErrorLog($"[Startup] Skipping NuGet feed source '{source.Name}' ({UrlRedaction.StripUserInfo(source.Source)}) — plain HTTP feeds are refused; use HTTPS or a local folder path instead.");
                continue;
            }

            feeds.Add(new FeedSource(source.Source, ToFeedCredential(source.Credentials), logger, requireHashWhenAbsent));
        }

        return feeds;
    }

    private static FeedCredential? ToFeedCredential(PackageSourceCredential? credential)
    {
        // A source with no stored credential gives a null credential, so FeedSource connects
        // anonymously.
        if (credential == null) return null;

        return new FeedCredential(credential.Username, credential.PasswordText, credential.IsPasswordClearText);
    }
}
