/*
 * Checks that settings written by Save load back unchanged, that unreadable JSON yields the
 * defaults, and that a failed Save is reported rather than thrown; every step uses the real
 * settings file at ConfigPath.
 */
using Xunit;

namespace DiskReport.Tests;

public class AppSettingsTests
{
    [Fact]
    public void Save_and_Load_keep_the_settings_and_fall_back_to_defaults()
    {
        try
        {
            var s = new AppSettings { Lang = "en", HeaderCheck = true, HeaderScope = 1, HeaderThreads = 16, IncludeCreate = false, LogoUrl = "https://example.org/" };
            s.Save();
            Assert.Null(s.LastSaveError);
            var back = AppSettings.Load();
            Assert.Equal(("en", true, 1, 16, false, "https://example.org/"),
                (back.Lang, back.HeaderCheck, back.HeaderScope, back.HeaderThreads, back.IncludeCreate, back.LogoUrl));

            File.WriteAllText(AppSettings.ConfigPath, "{ not json");
            var broken = AppSettings.Load();
            // Deserializing the broken text throws, so Load returns a fresh AppSettings whose
            // defaults are zh-TW, 6 threads, and both flags true.
            Assert.Equal(("zh-TW", 6, true, true), (broken.Lang, broken.HeaderThreads, broken.IncludeCreate, broken.ShowLogo));

            // A folder in the file's place cannot be written: Save reports it instead of throwing.
            File.Delete(AppSettings.ConfigPath);
            Directory.CreateDirectory(AppSettings.ConfigPath);
            s.Save();
            Assert.NotNull(s.LastSaveError);
            // Reading a folder fails too, so Load again gives the defaults.
            Assert.Equal("zh-TW", AppSettings.Load().Lang);
        }
        finally
        {
            if (Directory.Exists(AppSettings.ConfigPath)) Directory.Delete(AppSettings.ConfigPath);
            File.Delete(AppSettings.ConfigPath);
        }
    }
}
