using SelveRo.Models;
using SelveRo.Services;

namespace SelveRo.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void CorruptSettingsAreRecoveredFromTheBackup()
    {
        var install = Directory.CreateTempSubdirectory().FullName;
        var store = new SettingsStore(install, Path.Combine(install, "appdata"));
        store.Save(new AppSettings { ClientKind = "Rennetia", Logins = [new SavedLogin { Username = "alice" }] });
        store.Save(new AppSettings { ClientKind = "Ashita" });
        Assert.True(File.Exists(store.SettingsPath + ".bak"));

        File.WriteAllText(store.SettingsPath, "{ not json");
        var loaded = store.Load();

        Assert.Equal("Rennetia", loaded.ClientKind);
        Assert.Equal("alice", loaded.Logins.Single().Username);
        Assert.Contains("recovered", store.RecoveryNotice);
    }
}
