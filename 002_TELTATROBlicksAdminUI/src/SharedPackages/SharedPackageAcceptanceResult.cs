/*
 * Records one accept attempt's outcome: a success flag, an optional error, and the paths of the
 * written .csproj and config.
 */
using TELTATRO.Blicks.Resolver.Manifest;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace TELTATRO.Blicks.Admin.UI.SharedPackages;

public sealed record SharedPackageAcceptanceResult(
    bool Success,
    string? Error,
    string? CsprojPath,
    string? ConfigPath);
