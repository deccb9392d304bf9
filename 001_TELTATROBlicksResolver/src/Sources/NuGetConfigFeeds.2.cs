using NuGet.Configuration;
using TELTATRO.Common.Logging;

namespace TELTATRO.Blicks.Resolver.Sources;

// Builds feed sources from the enabled package sources of the NuGet configuration found from a root path.
public static class NuGetConfigFeeds
{
   /// <summary>
   /// Returns one FeedSource per enabled source; disabled and plain-HTTP sources are left out, so
   /// the list may be empty.
   /// </summary>
   public static List<FeedSource> Load( string rootPath, IErrorLogger logger, bool requireHashWhenAbsent )
   {
      // NuGet's default settings, discovered from rootPath.
      ISettings settings = Settings.LoadDefaultSettings( rootPath );

      IEnumerable<PackageSource> sources = new PackageSourceProvider( settings ).LoadPackageSources()
         .Where( packageSource => packageSource.IsEnabled );

      List<FeedSource> feeds = new List<FeedSource>();
      foreach ( PackageSource packageSource in sources )
      {
         // Cleartext feeds are refused. Reported, not swallowed: a project author needs to know why their
         // http:// feed isn't being consulted.
         if ( packageSource.Source.StartsWith( "http://", StringComparison.OrdinalIgnoreCase ) )
         {
            logger.AddWarningToErrorLog(
               $"[Startup] Skipping NuGet feed source '{packageSource.Name}' ({UrlRedaction.StripUserInfo( packageSource.Source )}) — plain HTTP feeds are refused; use HTTPS or a local folder path instead." );
            continue;
         }

         // A local folder path is passed through as-is, the same way as a feed URL.
         FeedCredential credential = ToFeedCredential( packageSource.Credentials );
         // Each FeedSource uses a private per-path lock, so two sources sharing one cache
         // directory are not serialized against each other.
         feeds.Add( new FeedSource( packageSource.Source, credential, logger, requireHashWhenAbsent ) );
      }

      return feeds;
   }

   private static FeedCredential ToFeedCredential( PackageSourceCredential credential )
   {
      if ( credential == null )
         return null;

      // PasswordText is the decrypted form; IsPasswordClearText is passed along unchanged.
      return new FeedCredential( credential.Username, credential.PasswordText, credential.IsPasswordClearText );
   }
}
