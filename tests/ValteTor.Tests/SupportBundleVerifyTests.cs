using System.Security.Cryptography;
using Xunit;

namespace ValteTor.Tests;

/// <summary>--verify-support-bundle=FILE on bundles whose pictures do not match their manifest.</summary>
[Collection(ProcessStateCollection.Name)]
public class SupportBundleVerifyTests
{
    // A swapped picture makes the bundle invalid, and a picture missing together with its hash
    // matches nothing.
    [Fact]
    public void VerifySupportBundle_SwappedOrMissingPictureIsNotValid()
    {
        byte[] ui = "ui contact sheet"u8.ToArray();
        string uiSha = Convert.ToHexStringLower(SHA256.HashData(ui));
        string swapped = ProgramCliTests.Bundle([1], "another picture"u8.ToArray(), uiSha, readme: true);
        string bare = ProgramCliTests.Bundle([1], ui, uiSha, readme: true, hud: false);
        try
        {
            var tampered = ProcessStateCollection.Cli("PrintVerifySupportBundleCli", swapped);
            Assert.Equal(("0", "0", "WARN"), (tampered.Lines["supportBundleUiSamplesContactSheetSha256MatchesReport"],
                tampered.Lines["supportBundleValid"], tampered.Lines["supportBundleStatus"]));
            var missing = ProcessStateCollection.Cli("PrintVerifySupportBundleCli", bare);
            Assert.Equal(("0", "0"), (missing.Lines["supportBundleUiSamplesHudCompactSha256MatchesReport"], missing.Lines["supportBundleValid"]));
        }
        finally { File.Delete(swapped); File.Delete(bare); }
    }
}
