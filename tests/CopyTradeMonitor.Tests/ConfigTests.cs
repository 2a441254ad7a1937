/*
 * Checks AppConfig persistence and repair: a full save and load, recovery from a half-finished
 * save or a broken file, the gap and range fixes done by Normalize, and how slave entries are
 * read. Fx.Config writes a config and returns it, and AppConfig.LoadNote records what recovery
 * did. A new Monitor turns that note into a warning event when started.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace CopyTradeMonitor.Tests
{
    public class ConfigTests
    {
        // Save -> load keeps every setting; a half-finished save (.tmp only) is taken; a broken
        // file gives defaults, a backup and a note that the monitor raises when it starts.
        [Fact]
        public void SettingsRoundTripAndBrokenOrHalfSavedFilesAreRecovered()
        {
            var saved = Fx.Config(c =>
            {
                c.accounts.Add(" 790001 ");
                c.slave_accounts.Add("790101 / 5");
                c.discord_webhook = "https://example.invalid/hook";
                c.repeat_minutes = 7;
                c.pip_sizes["US30"] = 0.1;
                c.nicknames["790001"] = "本口座";
                c.smtp.host = "smtp.example.invalid";
                c.ui_font_scale = 1.2;
                c.notify_slave_skip = false;
            });
            var ser = new JavaScriptSerializer();
            var back = AppConfig.Load();
            Assert.Equal("", AppConfig.LoadNote);
            Assert.Equal(ser.Serialize(saved), ser.Serialize(back));
            // The stored account is trimmed and the "login / magic" slave form is rewritten as
            // login_magic.
            Assert.Equal(new[] { "790001" }, back.accounts);
            Assert.Equal(new[] { "790101_5" }, back.slave_accounts);

            var json = File.ReadAllText(AppConfig.Path);
            File.Delete(AppConfig.Path);
            // Only config.json.tmp is left, as when a save wrote the temporary file but did not
            // move it into place; Load adopts it, names it in the note, and moves it to
            // config.json.
            File.WriteAllText(AppConfig.Path + ".tmp", json);
            Assert.Equal(7, AppConfig.Load().repeat_minutes);
            Assert.Contains("config.json.tmp", AppConfig.LoadNote);
            Assert.True(File.Exists(AppConfig.Path));
            Assert.False(File.Exists(AppConfig.Path + ".tmp"));

            // Truncated JSON that cannot be parsed.
            const string broken = "{\"accounts\":[\"790001\"";
            File.WriteAllText(AppConfig.Path, broken);
            // The constructor loads the config: defaults are used (no accounts, repeat_minutes
            // 10), a config.json.broken-* copy is kept, and the broken file itself is left
            // unchanged.
            var mon = new Monitor();
            try
            {
                Assert.Empty(mon.Config.accounts);
                Assert.Equal(10, mon.Config.repeat_minutes);
                Assert.Contains("初期値で起動しました", AppConfig.LoadNote);
                var copy = Assert.Single(Directory.GetFiles(AppConfig.Dir, "config.json.broken-*"));
                Assert.Equal(broken, File.ReadAllText(copy));
                Assert.Contains(Path.GetFileName(copy), AppConfig.LoadNote);
                Assert.Equal(broken, File.ReadAllText(AppConfig.Path));
                // The load note becomes a warn-level config-load event only once the monitor
                // starts.
                mon.Start();
                Assert.Equal(Level.Warn, Fx.Event(mon, "config-load").Level);
            }
            finally
            {
                mon.Stop();
            }
        }

        [Fact]
        public void NormalizeFillsGapsAndResetsOutOfRangeValues()
        {
            // Every field holds a gap, a null or a value out of range.
            var c = new AppConfig
            {
                accounts = new List<string> { " 1 ", "", null, "1" },
                terminals = null, slave_status_names = null, smtp = null, pip_sizes = null, nicknames = null,
                process_names = new List<string>(),
                data_dirs = new List<string> { "/tmp/Dir/", "/tmp/dir", " " },
                slave_accounts = new List<string> { "CopyTradeState_12_3", "12 3", "abc", null, "45" },
                tray_notify = "loud", ui_font_scale = double.NaN, discord_webhook = null, daily_summary_time = null,
                stale_seconds = 0, slave_loss_alert = -500, discord_min_interval_seconds = 0.1,
                pc_cpu_pct = 100, pc_mem_pct = 40, pc_mem_minutes = 61, mt_window_notify_minutes = 5000,
            };
            c.Normalize();
            // Blank and null accounts are removed and " 1 " is trimmed; the duplicate "1" is kept.
            Assert.Equal(new[] { "1", "1" }, c.accounts);
            // The two spellings of 12_3 collapse to one entry, and "abc" and null are removed.
            Assert.Equal(new[] { "12_3", "45" }, c.slave_accounts);
            // Directories are compared case-insensitively after the trailing slash is dropped, the
            // first spelling is kept, and blank entries are removed.
            Assert.Equal(new[] { "/tmp/Dir" }, c.data_dirs);
            // An empty process_names list is refilled with the defaults.
            Assert.Equal(new[] { "terminal", "terminal64" }, c.process_names);
            Assert.NotNull(c.terminals);
            Assert.NotNull(c.slave_status_names);
            Assert.NotNull(c.smtp);
            Assert.NotNull(c.pip_sizes);
            Assert.NotNull(c.nicknames);
            // An unknown tray_notify becomes off, a NaN scale becomes 1, and null strings become
            // empty.
            Assert.Equal("off|1||", c.tray_notify + "|" + c.ui_font_scale + "|" + c.discord_webhook + "|" + c.daily_summary_time);
            // stale_seconds 0 is raised to 3, a negative loss alert is made positive, and the
            // Discord interval is held between 2.5 and 600, as the 700 check below shows.
            Assert.Equal(3, c.stale_seconds);
            Assert.Equal(500, c.slave_loss_alert);
            Assert.Equal(2.5, c.discord_min_interval_seconds);
            // CPU 100 and memory 40 become 90, 61 minutes becomes 60, and 5000 is held at 1440.
            Assert.Equal(new[] { 90, 90, 60, 1440 }, new[] { c.pc_cpu_pct, c.pc_mem_pct, c.pc_mem_minutes, c.mt_window_notify_minutes });
            c.discord_min_interval_seconds = 700;
            c.Normalize();
            Assert.Equal(600, c.discord_min_interval_seconds);
        }

        [Theory]
        [InlineData("CopyTradeState_123_456", "123_456")]
        [InlineData("copytradestate_123_456", "123_456")]
        [InlineData(" 123 / 456 ", "123_456")]
        [InlineData("123／456", "123_456")]
        [InlineData("123,456", "123_456")]
        [InlineData("123，456", "123_456")]
        [InlineData("123－456", "123_456")]
        [InlineData("123", "123")]
        [InlineData("1_2_3", null)]
        [InlineData("abc", null)]
        [InlineData("", null)]
        public void SlaveEntriesBecomeLoginOrLoginMagic(string raw, string entry)
        {
            // The CopyTradeState_ prefix is dropped in any case. Slash, comma and hyphen,
            // full-width or not and with spaces around them, each become an underscore. Three
            // parts, letters or an empty string give null.
            Assert.Equal(entry, AppConfig.NormalizeSlaveEntry(raw));
        }
    }
}
