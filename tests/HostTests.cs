using DaldeLia.Core.Display;
using DaldeLia.Core.Host;
using Xunit;

namespace DaldeLia.Tests;

public class HostTests
{
    [Fact]
    public void SettingsKeepTheirStoredWordsAndAFirstStartGetsTheFactoryLayout()
    {
        AppSettings.DirOverride = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
        try
        {
            var s = AppSettings.Load();
            s.Palette = "Classic"; s.SpanKHz = 7.5;
            s.SaveNow();
            var text = File.ReadAllText(AppSettings.FilePath);
            Assert.True(text.Contains("Klassisch"), text);
            var t = AppSettings.Load();
            Assert.Equal("Classic", t.Palette);
            Assert.Equal(7.5, t.SpanKHz);
            Assert.True(StoredUi.IsClassic(t.Palette));
            var screens = new[] { new ScreenInfo(new GeoRect(0, 0, 1920, 1080), new GeoRect(0, 0, 1920, 1032), true) };
            var how = ScreenLayouts.Select(t, screens, 96);
            Assert.True(how.StartsWith("Factory 1920"), how);
            Assert.Equal(new[] { 0, 0, 511, 1032, 0 }, t.CallListFrame);
            Assert.Equal(new[] { 511, 0, 842, 1032, 0 }, t.WindowFrame);
        }
        finally { AppSettings.DirOverride = null; }
    }
}
