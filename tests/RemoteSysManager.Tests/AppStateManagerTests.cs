using Newtonsoft.Json.Linq;
using RemoteSysManager.Utils;

namespace RemoteSysManager.Tests;

public class AppStateManagerTests
{
    [Fact]
    public void AppSettings_AreNullBeforeAnySave_ThenReadBackAsSaved()
    {
        // LocalApplicationData follows XDG_DATA_HOME on Linux, and only a folder that exists.
        string dataFolder = Directory.CreateTempSubdirectory().FullName;
        string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder);
        try
        {
            Assert.Null(new AppStateManager().LoadAppSettings());

            JObject settings = new JObject { ["PasswordEncryption"] = false, ["MaxConcurrentCommands"] = 5, ["ActionsDelay"] = 250 };
            new AppStateManager().SaveAppSettings(settings);

            JObject? loaded = new AppStateManager().LoadAppSettings();
            Assert.NotNull(loaded);
            Assert.True(JToken.DeepEquals(settings, loaded));
            Assert.True(File.Exists(Path.Combine(dataFolder, "RemoteSysManager", "settings.json")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(dataFolder, true);
        }
    }
}
