/*
 * Checks that ApplicationUpdates.Apply rejects malformed update arguments with exit code 1 and
 * writes the matching reason into Updates/last-error.txt under this test's temporary app-data
 * folder.
 */
using Xunit;

namespace AudioScreen;

[Collection(nameof(LocalAppData))]
public class ApplicationUpdatesTests : LocalAppData
{
    [Theory]
    [InlineData("Некорректные параметры обновления", "--apply-update", "12")]
    [InlineData("Некорректная папка обновления", "--apply-update", "12", "/opt/AudioScreen/AudioScreen.exe", "/tmp/AudioScreen-9.0.0.exe", "9.0.0", "00", "false")]
    public void ApplyRefusesWrongArgumentsAndRecordsWhy(string reason, params string[] args)
    {
        Assert.Equal(1, ApplicationUpdates.Apply(args));

        Assert.Contains(reason, File.ReadAllText(Path.Combine(AppFolder, "Updates", "last-error.txt")));
    }
}
