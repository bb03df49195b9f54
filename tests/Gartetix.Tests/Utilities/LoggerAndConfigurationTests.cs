/*
 * Exercises the static Logger and Configuration against the real app-data folder. Log lines are
 * read back from the day's file, redaction helpers are checked on sample strings, and a setting is
 * saved, edited on disk and read again. The collection attribute places these tests in the same
 * xUnit collection as the launch-at-login settings tests, so they run one at a time rather than in
 * parallel while sharing the settings file.
 */
using System.Text.Json.Nodes;
using Gartetix.Utilities;

namespace Gartetix.Tests.Utilities;

[Collection(Settings.LaunchAtLoginSettingTests.SettingsFile)]
public class LoggerAndConfigurationTests
{
    [Fact]
    public void A_log_line_is_rendered_redacted_and_written_to_the_days_file()
    {
        // A fresh GUID marker picks out this run's lines from a daily log that other writes share.
        var marker = Guid.NewGuid().ToString("N");
        Logger.Info("[TEST] {Marker} signed in as {Email} with Bearer abc.def", marker, "ann@example.com");
        Logger.Success("[TEST] {Marker} done", marker);
        Logger.Error(new InvalidOperationException("boom"), "[TEST] {Marker} failed", marker);

        // The file name takes the local date in yyyyMMdd form.
        var file = Path.Combine(Configuration.GetAppDataFolderPath(), "logs", $"gartetix-{DateTime.Now:yyyyMMdd}.log");
        var lines = File.ReadAllLines(file).Where(l => l.Contains(marker)).ToList();
        Assert.Equal(3, lines.Count);
        // The email argument becomes [email] and the token after Bearer becomes [redacted], while
        // the marker is kept as is.
        Assert.Contains($"[INF] [TEST] {marker} signed in as [email] with Bearer [redacted]", lines[0]);
        // Success is written at the INF level, the same as Info.
        Assert.Contains($"[INF] [TEST] {marker} done", lines[1]);
        // The exception is appended as its type name and message in parentheses.
        Assert.Contains($"[ERR] [TEST] {marker} failed (InvalidOperationException: boom)", lines[2]);
    }

    [Fact]
    public void Secrets_are_blanked_from_text_and_from_logged_links()
    {
        Assert.Equal("{\"refresh_token\":\"[redacted]\",\"user_id\":\"7\"}",
            Logger.RedactSensitiveText("{\"refresh_token\":\"r-123\",\"user_id\":\"7\"}"));
        Assert.Equal("https://s3/x?X-Amz-Signature=[redacted]&part=2",
            Logger.RedactSensitiveText("https://s3/x?X-Amz-Signature=f00d&part=2"));
        // Each query value in a logged link is replaced by an ellipsis, while its name is kept.
        Assert.Equal("gartetix-windows://auth?state=…&token=…",
            Logger.SanitizeUriForLog("gartetix-windows://auth?state=s1&token=t1"));
    }

    [Fact]
    public void A_setting_is_saved_raises_SettingsChanged_and_is_read_back_from_its_file()
    {
        var raised = 0;
        void OnChanged() => raised++;
        Configuration.SettingsChanged += OnChanged;
        try
        {
            Configuration.NotesBody = "first";
            Configuration.SetInt("tourSeenVersion", 4);
            // The check uses >= 2 because each setter raises the event at least once and the
            // handler sits on a shared static event.
            Assert.True(raised >= 2);

            // Another process (or a restore) replaces the file: the next read follows the file.
            var path = Path.Combine(Configuration.GetAppDataFolderPath(), "settings.json");
            var saved = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            Assert.Equal("first", (string?)saved["notesBody"]);
            saved["notesBody"] = "edited";
            File.WriteAllText(path, saved.ToJsonString());
            // Setting the write time five seconds ahead makes the edit newer by timestamp, even if
            // it lands in the same tick as the save.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(5));

            Assert.Equal("edited", Configuration.NotesBody);
            Assert.Equal(4, Configuration.GetInt("tourSeenVersion"));
            // A key that was never written reads as null, not false.
            Assert.Null(Configuration.GetBool("never-set"));
        }
        finally { Configuration.SettingsChanged -= OnChanged; }
    }

    [Fact]
    public void A_countdown_no_longer_offered_is_shown_as_the_nearest_option()
    {
        // A value that is no longer offered moves to a nearby offered one: 2 becomes 3 and 30
        // becomes 10, while 0 is kept.
        Assert.Equal(3, Configuration.CountdownShownAs(2));
        Assert.Equal(10, Configuration.CountdownShownAs(30));
        Assert.Equal(0, Configuration.CountdownShownAs(0));
    }
}
