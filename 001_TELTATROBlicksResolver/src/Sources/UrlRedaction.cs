using System.Text.RegularExpressions;

namespace TELTATRO.Blicks.Resolver.Sources;

public static class UrlRedaction
{
   // Matches user-info in any URL (http[s], file, ...) — deliberately generic, not HTTP-only, so a
   // file:// source is redacted the same as a network one, to stop credentials leaking into log output.
   private static readonly Regex UserInfoPattern = new Regex(
      @"[a-zA-Z][a-zA-Z0-9+.-]*://[^/@\s:]+(:[^/@\s]*)?@",
      RegexOptions.Compiled );

   public static string StripUserInfo( string text )
      => string.IsNullOrEmpty( text ) ? text : UserInfoPattern.Replace( text,
         match => match.Value.Substring( 0, match.Value.IndexOf( "://", StringComparison.Ordinal ) ) + "://" );
}
