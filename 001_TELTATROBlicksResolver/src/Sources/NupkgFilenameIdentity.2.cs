using NuGet.Versioning;

namespace TELTATRO.Blicks.Resolver.Sources;

// Derives a package version from a {id}.{version}.nupkg file name.
public static class NupkgFilenameIdentity
{
   public static NuGetVersion VersionFromFileName( string fileName, string blickID )
   {
      // Without a .nupkg suffix the whole name is parsed, so "Foo.1.2.0" still gives 1.2.0.
      string baseName = fileName.EndsWith( ".nupkg", StringComparison.OrdinalIgnoreCase )
         ? fileName.Substring( 0, fileName.Length - ".nupkg".Length )
         : fileName;

      // "{blickID}." prefix — filters out ids that merely start with the same characters
      // (e.g. "Foo.Bar" vs a sibling "Foo") before the version string is handed to TryParse.
      if ( baseName.Length <= blickID.Length + 1 || baseName[ blickID.Length ] != '.' )
         return null;

      if ( !string.Equals( baseName.Substring( 0, blickID.Length ), blickID, StringComparison.OrdinalIgnoreCase ) )
         return null;

      // Example: "Foo.Bar.2.1.0-beta" with id "Foo.Bar" gives "2.1.0-beta".
      string versionString = baseName.Substring( blickID.Length + 1 );
      return NuGetVersion.TryParse( versionString, out NuGetVersion version ) ? version : null;
   }
}
