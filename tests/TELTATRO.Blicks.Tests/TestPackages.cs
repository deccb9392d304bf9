using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;
using TELTATRO.Common.Logging;

namespace TELTATRO.Blicks.Tests;

/// <summary>Builds the packages a test needs at test time, in a folder of its own.</summary>
internal sealed class TestPackages : IDisposable
{
    public const string SampleID = "TELTATRO.Blicks.SampleBlick";

    public TestPackages() => Directory.CreateDirectory(Root);

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "blicks-tests", Guid.NewGuid().ToString("N"));

    /// <summary>A built assembly beside the tests, used as a package's lib payload.</summary>
    public static string BuiltAssembly(string name) => Path.Combine(AppContext.BaseDirectory, name + ".dll");

    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    /// <summary>
    /// Packs <paramref name="id"/> into <paramref name="folder"/> as id.version.nupkg, its lib
    /// group for net10.0 holding <paramref name="libFiles"/> (target file name, source path).
    /// </summary>
    public static string Pack(string folder, string id, string version, string tags = "", string? title = null,
        (string ID, string Range)[]? dependencies = null, params (string FileName, string Source)[] libFiles)
    {
        var builder = new PackageBuilder
        {
            Id = id,
            Version = NuGetVersion.Parse(version),
            Description = id,
            Title = title,
        };
        builder.Authors.Add("tests");
        builder.Tags.AddRange(tags.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        builder.DependencyGroups.Add(new PackageDependencyGroup(NuGetFramework.Parse("net10.0"),
            (dependencies ?? []).Select(dependency => new PackageDependency(dependency.ID, VersionRange.Parse(dependency.Range)))));
        foreach ((string fileName, string source) in libFiles)
        {
            builder.Files.Add(new PhysicalPackageFile { SourcePath = source, TargetPath = "lib/net10.0/" + fileName });
        }

        string path = Path.Combine(folder, $"{id}.{version}.nupkg");
        using (FileStream stream = File.Create(path))
        {
            builder.Save(stream);
        }
        return path;
    }

    /// <summary>The SampleBlick packed as a Blick, optionally with other lib files and dependencies.</summary>
    public static string PackSample(string folder, string version = "1.0.0", (string ID, string Range)[]? dependencies = null,
        string tags = "", params (string FileName, string Source)[] extraLibFiles) =>
        Pack(folder, SampleID, version, ("b3-blick blick-group:Samples blick-type:Domain " + tags).Trim(), "Sample Blick", dependencies,
            [(SampleID + ".dll", BuiltAssembly(SampleID)), .. extraLibFiles]);

    /// <summary>A third-party package: a copy of a framework-only assembly under its own name.</summary>
    public static string PackLibrary(string folder, string id, string version, (string ID, string Range)[]? dependencies = null) =>
        Pack(folder, id, version, dependencies: dependencies, libFiles: (id + ".dll", BuiltAssembly("TELTATRO.Common")));

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Keeps every log line, so a test can read what the code reported.</summary>
internal sealed class RecordingLogger : IErrorLogger, IEventLogger
{
    public List<string> System { get; } = [];
    public List<string> Errors { get; } = [];
    public List<string> Warnings { get; } = [];

    public void AddToSystemLog(string traceMessage, LogMetaData logMetaData) { lock (this) System.Add(traceMessage); }
    public void AddToErrorLog(string simpleErrorMessage, LogMetaData logMetaData) { lock (this) Errors.Add(simpleErrorMessage); }
    public void AddToErrorLog(Exception ex, string extraDebuggingInfo, LogMetaData logMetaData) { lock (this) Errors.Add(extraDebuggingInfo + " " + ex.Message); }
    public void AddWarningToErrorLog(string warningMessage, LogMetaData logMetaData) { lock (this) Warnings.Add(warningMessage); }
}
