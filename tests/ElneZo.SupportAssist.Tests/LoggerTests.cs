/*
 * Tests file logging. ConfigureFileLogging points the logger at a folder, and each entry goes both
 * to a dated supportassist-yyyyMMdd.log and to the attached LogBuffer. Old log files beyond a
 * maximum count are pruned by write time.
 */
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Tests;

public class LoggerTests
{
    /// <summary>
    /// Creates count files named for January 2020 days, with write times that grow with the day, so
    /// name order and age order agree.
    /// </summary>
    private static string DirWithOldLogs(int count)
    {
        var dir = TestSupport.TempDir();
        for (var i = 1; i <= count; i++)
        {
            var f = Path.Combine(dir, $"supportassist-202001{i:00}.log");
            File.WriteAllText(f, "old");
            File.SetLastWriteTimeUtc(f, new DateTime(2020, 1, 1).AddDays(i));
        }
        return dir;
    }

    [Fact]
    public void Writes_todays_file_and_mirrors_to_buffer()
    {
        var dir = TestSupport.TempDir();
        var buffer = new LogBuffer();
        using (var logger = new Logger(2000, buffer))
        {
            logger.ConfigureFileLogging(dir, "10");
            logger.Warn("code", "hello");
        }
        var file = Path.Combine(dir, $"supportassist-{DateTime.Now:yyyyMMdd}.log");
        Assert.Contains("WARN code: hello", File.ReadAllText(file));
        Assert.Contains("WARN code: hello", buffer.ExportText());
    }

    /// <summary>
    /// A missing or non-numeric setting falls back to 10, so with 12 old files the two oldest, days
    /// 01 and 02, are deleted; "3" keeps days 10 to 12.
    /// </summary>
    [Theory]
    [InlineData("3", 3)]
    [InlineData(null, 10)]
    [InlineData("many", 10)]
    public void Prunes_to_max_files_newest_kept(string? maxFiles, int kept)
    {
        var dir = DirWithOldLogs(12);
        using var logger = new Logger();
        logger.ConfigureFileLogging(dir, maxFiles);
        var left = Directory.GetFiles(dir).Select(f => Path.GetFileName(f)!).Order().ToList();
        // The newest files by write time stay: days 12 - kept + 1 through 12.
        Assert.Equal(Enumerable.Range(13 - kept, kept).Select(i => $"supportassist-202001{i:00}.log"), left);
    }
}
