using System.Resources;
using Xunit;

namespace AudioScreen;

public class StartTests
{
    [Fact]
    public void AssemblyHoldsTheResourcesThatTheStartLoads()
    {
        var assembly = typeof(Program).Assembly;

        // Program reads the icon by this name and throws without it.
        using (var icon = assembly.GetManifestResourceStream("AudioScreen.AppIcon"))
        {
            Assert.NotNull(icon);
            var header = new byte[4];
            icon.ReadExactly(header);
            Assert.Equal(new byte[] { 0, 0, 1, 0 }, header);
        }

        // Program sets the application's resources from /AudioScreen;component/MaterialTheme.xaml.
        using var resources = new ResourceReader(assembly.GetManifestResourceStream("AudioScreen.g.resources")!);
        Assert.Contains("materialtheme.baml", resources.Cast<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Key));
    }
}
