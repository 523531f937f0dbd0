using ALNEVEX.Installation;
using Xunit;

namespace ALNEVEX.Tests;

public class UserSettingsTests
{
    private static string FreshAppData()
    {
        var appData = Cli.TempDir();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        return appData;
    }

    [Theory]
    [InlineData(null)]
    [InlineData("null")]
    [InlineData("{ broken")]
    public void MissingNullOrBrokenFilesLoadDefaults(string? content)
    {
        var appData = FreshAppData();
        if (content is not null)
            Cli.Files(appData, ("DORROVIK-BOX/settings.json", content));

        var settings = UserSettings.Load();

        Assert.False(settings.StartWithWindows);
        Assert.Equal("zip", settings.DefaultCompressFormat);
    }

    [Fact]
    public void LegacySettingsAreCopiedOnlyWhenNoCurrentOnesExist()
    {
        var appData = FreshAppData();
        Cli.Files(appData, ("ALNEVEX/settings.json", "{\"StartWithWindows\": true, \"DefaultCompressFormat\": \"7z\"}"));

        var migrated = UserSettings.Load();
        Cli.Files(appData, ("ALNEVEX/settings.json", "{\"DefaultCompressFormat\": \"zip\"}"));

        Assert.True(migrated.StartWithWindows);
        Assert.Equal("7z", migrated.DefaultCompressFormat);
        Assert.Equal("7z", UserSettings.Load().DefaultCompressFormat);
        Assert.True(File.Exists(UserSettings.LegacySettingsFilePath));
    }
}
