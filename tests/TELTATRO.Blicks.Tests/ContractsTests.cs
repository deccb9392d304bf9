using System.Security.Cryptography;
using TELTATRO.Blicks.Contracts.Registry.Classification;
using TELTATRO.Blicks.Contracts.Registry.Integrity;

namespace TELTATRO.Blicks.Tests;

public sealed class ContractsTests : IDisposable
{
    private readonly TestPackages _packages = new();

    [Fact]
    public void PackageHashAcceptsAFeedsBase64AndTheRegistrysHexAndRefusesTheRest()
    {
        string file = Path.Combine(_packages.Root, "package.nupkg");
        File.WriteAllText(file, "package bytes");
        byte[] hash = SHA512.HashData(File.ReadAllBytes(file));

        PackageHash.Verify(file, Convert.ToBase64String(hash), requireHash: true);
        PackageHash.Verify(file, Convert.ToHexString(hash).ToLowerInvariant(), requireHash: true);
        PackageHash.Verify(file, null, requireHash: false);

        Assert.Throws<BlickHashMismatchException>(() => PackageHash.Verify(file, null, requireHash: true));
        Assert.Throws<BlickHashMismatchException>(() => PackageHash.Verify(file, Convert.ToBase64String(new byte[64]), requireHash: false));
        Assert.Throws<FormatException>(() => PackageHash.Verify(file, "not-a-hash", requireHash: false));
        Assert.Throws<FormatException>(() => PackageHash.Verify(file, Convert.ToBase64String(new byte[32]), requireHash: false));
    }

    [Fact]
    public void BlickIdentityRefusesWhatCouldEscapeAFileNameOrURLSegment()
    {
        Assert.True(BlickIdentity.IsValidBlickID("TELTATRO.Blicks.Sample-Blick_2"));
        Assert.All(new[] { "", "../etc", "A..B", ".A", "A-", "A/B", "A B", new string('A', 101) }, id => Assert.False(BlickIdentity.IsValidBlickID(id)));
        Assert.True(BlickIdentity.IsValidGroup("Samples"));
        Assert.True(BlickIdentity.IsValidVersion("1.0.0-rc.1+sha.5"));
        Assert.All(new[] { "", "1.0", "01.0.0", "1.0.0-", "1.0.0/..", "v1.0.0" }, version => Assert.False(BlickIdentity.IsValidVersion(version)));
    }

    public void Dispose() => _packages.Dispose();
}
