using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Core.Storage;

/// <summary>
/// Keeps the installation id in LocalApplicationData\ElneZo\SupportAssist, created on first use.
/// </summary>
public sealed class InstallationStore
{
    private const string FileName = "installation_id.txt";
    private readonly Logger _logger;
    private readonly string _path;

    public InstallationStore(Logger logger)
    {
        _logger = Guard.NotNull(logger, nameof(logger));
        _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElneZo", "SupportAssist", FileName);
    }

    /// <summary>
    /// Returns the stored id; a missing file or one that does not hold a GUID gets a new id written.
    /// </summary>
    public async Task<Guid> GetOrCreateInstallationIdAsync()
    {
        if (File.Exists(_path) && Guid.TryParse((await File.ReadAllTextAsync(_path).ConfigureAwait(false)).Trim(), out var existing))
            return existing;

        var id = Guid.NewGuid();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path, id.ToString()).ConfigureAwait(false);
        _logger.Info("installation_id_created id=" + id);
        return id;
    }
}
