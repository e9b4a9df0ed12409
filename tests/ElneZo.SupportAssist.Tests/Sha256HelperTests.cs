/*
 * Tests Sha256Helper. ParseSha256FromText takes the first whitespace-separated token, skipping a
 * leading byte order mark, and lowercases it; it returns null for blank, short or non-hex text.
 * ComputeFileSha256HexAsync is expected to give the same lowercase form.
 */
using ElneZo.SupportAssist.Core.Update;

namespace ElneZo.SupportAssist.Tests;

public class Sha256HelperTests
{
    private const string Hash = "9F86D081884C7D659A2FEAA0C55AD015A3BF4F1B2B0B822CD15D6C15B0F00A08";

    [Theory]
    [InlineData(Hash + "  ElneZo.SupportAssist.Installer.msi\n")]
    [InlineData("\uFEFF" + Hash + "\tfile.msi")]
    public void Takes_first_token_lowercased(string text)
    {
        Assert.Equal(Hash.ToLowerInvariant(), Sha256Helper.ParseSha256FromText(text));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("abc123 file.msi")]
    [InlineData("ZZ86D081884C7D659A2FEAA0C55AD015A3BF4F1B2B0B822CD15D6C15B0F00A08")]
    public void Rejects_missing_short_or_non_hex(string? text)
    {
        Assert.Null(Sha256Helper.ParseSha256FromText(text));
    }

    [Fact]
    public async Task File_hash_matches_parsed_text()
    {
        var file = Path.Combine(TestSupport.TempDir(), "t.txt");
        await File.WriteAllTextAsync(file, "test");
        // The file holds "test", and its computed hash must equal Hash once the parser has
        // lowercased it.
        Assert.Equal(Sha256Helper.ParseSha256FromText(Hash), await Sha256Helper.ComputeFileSha256HexAsync(file, CancellationToken.None));
    }
}
