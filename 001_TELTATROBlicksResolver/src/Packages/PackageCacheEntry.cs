using System;
using System.Security;
using TELTATRO.Blicks.Contracts.Registry.Integrity;

namespace TELTATRO.Blicks.Resolver.Packages;

/// <summary>
/// Whether a package already on disk is a SAFE cache hit for a resolution that expects a specific
/// integrity hash.
/// </summary>
/// <remarks>
/// Presence alone is not enough: the cached bytes are verified against the expected hash and
/// re-fetched on mismatch.
/// </remarks>
internal static class PackageCacheEntry
{
  /// <summary>
  /// A cached package is reusable only when the caller expects no hash (null or empty —
  /// reuse by version alone) OR the expected hash matches the cached bytes.
  /// </summary>
  /// <remarks>
  /// MISMATCH and an UNREADABLE file both read as invalid so the caller re-fetches. An
  /// unreadable file is re-fetched rather than trusted because a reused package that cannot
  /// be verified is the very state this check exists to remove; a persistent disk fault
  /// then surfaces through the fetch instead.
  /// </remarks>
  public static bool IsValid(string nupkgPath, string? expectedHash)
  {
    // Without an expected hash the check is skipped, so a cached package is reused on the strength
    // of its version alone.
    if (string.IsNullOrEmpty(expectedHash))
      return true;

    try
    {
      // Any exception not caught below, other than hash mismatch, I/O, access or format failures,
      // propagates to the caller.
      PackageHash.Verify(nupkgPath, expectedHash, true);
      return true;
    }
    catch (BlickHashMismatchException)
    {
      return false;
    }
    catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
    {
      return false;
    }
    catch (System.FormatException)
    {
      // A malformed expected hash also counts as invalid, so it leads to a re-fetch rather than an
      // error.
      return false;
    }
  }
}
