/*
 * Checks first-start setup of the data folder by constructing DatabaseService directly on a fresh
 * temp root, and checks page serving through a running TestHost. The setup test builds the service
 * twice on one root to show that a second start keeps files already present.
 */
using LanmeZa;

namespace Sydelin.Tests;

public sealed class StartupTests
{
    [Fact]
    public void InitDataCreatesTheLayoutOnceAndKeepsExistingFiles()
    {
        // A unique folder per run keeps repeated or parallel runs apart; the finally block deletes
        // it.
        var root = Path.Combine(Path.GetTempPath(), "sydelin-tests", Guid.NewGuid().ToString("N"));
        try
        {
            var database = new DatabaseService(root);
            var settingsPath = Path.Combine(root, "Database", "_system", "settings.json");
            Assert.True(File.Exists(settingsPath));
            Assert.True(File.Exists(Path.Combine(root, "Database", "_system", "users.json")));
            // Defaults written on first start: a close-time backup schedule and five built-in
            // forms.
            Assert.Equal("daily-close", database.GetSettings().AutoBackupSchedule);
            Assert.Equal(5, database.GetSettings().BuiltInForms.Count);

            File.WriteAllText(settingsPath, "{\"companyName\":\"Serwis Testowy\"}");
            // A second start on the same root must leave the edited settings file untouched.
            _ = new DatabaseService(root);
            Assert.Equal("{\"companyName\":\"Serwis Testowy\"}", File.ReadAllText(settingsPath));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task ServerServesLoginAndPagesWithPolishNames()
    {
        using var host = new TestHost();
        var login = await host.Client.GetAsync(host.Server.GetUri("login.html"));
        Assert.Equal("text/html; charset=utf-8", login.Content.Headers.ContentType!.ToString());
        // A page whose file name has spaces and a Polish letter is found and served.
        var records = await host.Client.GetStringAsync(host.Server.GetUri("Kartoteka Zleceń.html"));
        Assert.Contains("Kartoteka zleceń", records);
        // A relative path climbing above the web root must not reach the users file and is
        // answered as not found.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await host.Client.GetAsync("../Database/_system/users.json")).StatusCode);
    }
}
