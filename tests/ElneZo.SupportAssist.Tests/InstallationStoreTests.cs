/*
 * Checks that two separate stores return the same non-empty id, so the id is persisted, and that
 * it is kept as text in installation_id.txt under local application data in ElneZo\SupportAssist.
 */
using ElneZo.SupportAssist.Core.Storage;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Tests;

public class InstallationStoreTests
{
    [Fact]
    public async Task Id_is_created_once_and_kept_across_runs()
    {
        var first = await new InstallationStore(new Logger()).GetOrCreateInstallationIdAsync();
        var second = await new InstallationStore(new Logger()).GetOrCreateInstallationIdAsync();
        Assert.NotEqual(Guid.Empty, first);
        Assert.Equal(first, second);
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElneZo", "SupportAssist", "installation_id.txt");
        Assert.Equal(first.ToString(), File.ReadAllText(file).Trim());
    }
}
