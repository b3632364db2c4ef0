using System.Net;
using System.Text.Json.Nodes;
using LanmeZa;

namespace Sydelin.Tests;

public sealed class AccountTests
{
    [Fact]
    public async Task RegisterThenLogOutAndLogInWithRememberMe()
    {
        using var host = new TestHost();
        Assert.False((await host.GetOk<AuthStatusResponse>("auth/status")).HasUsers);

        var registered = await host.RegisterAdmin();
        Assert.True(registered.CurrentUser!.IsAdmin && registered.CurrentUser.Active);
        Assert.Equal("admin", (await host.GetOk<AuthStatusResponse>("auth/status")).CurrentUser!.Login);

        await host.PostOk<ApiMessageResponse>("auth/logout", new { });
        Assert.False((await host.GetOk<AuthStatusResponse>("auth/status")).Authenticated);

        await host.PostOk<AuthStatusResponse>("auth/login", new { login = "admin", password = "tajne123", remember = true });
        Assert.True((await host.GetOk<AuthStatusResponse>("auth/status")).Authenticated);
        var remembered = await host.GetOk<RememberedCredentials>("auth/remembered");
        Assert.Equal(("admin", "tajne123"), (remembered.Login, remembered.Password));

        await host.PostOk<AuthStatusResponse>("auth/login", new { login = "admin", password = "tajne123", remember = false });
        Assert.False((await host.GetOk<RememberedCredentials>("auth/remembered")).Remember);
    }

    [Fact]
    public async Task PasswordRecoveryIssuesACodeThatSetsANewPassword()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();

        var question = await host.PostOk<AuthRecoveryQuestionResponse>("auth/recovery/start", new AuthRecoveryStartRequest("Administrator"));
        Assert.Equal("Miasto urodzenia?", question.SecurityQuestion);
        var code = await host.PostOk<AuthRecoveryCodeResponse>("auth/recovery/verify", new AuthRecoveryVerifyRequest("admin", "Gdańsk"));
        Assert.DoesNotContain(code.RecoveryCode, File.ReadAllText(Path.Combine(host.AppDataRoot, "Database", "_system", "users.json")));

        await host.PostOk<ApiMessageResponse>("auth/recovery/reset", new AuthRecoveryResetRequest("admin", code.RecoveryCode, "nowehaslo"));
        await TestHost.ReadError(await host.Post("auth/login", new AuthLoginRequest("admin", "tajne123")), HttpStatusCode.BadRequest);
        await host.PostOk<AuthStatusResponse>("auth/login", new AuthLoginRequest("admin", "nowehaslo"));
    }

    [Fact]
    public async Task AdministratorCreatesEditsAndDeletesAnAccount()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();

        var created = await host.PostOk<UserSummary>("users/save", new UserSaveRequest(string.Empty, "jan", "Jan Kowalski", "haslo123", false, true,
            "Kolor?", "zielony", true, false, false, false));
        Assert.True(created.CanManageInventory && !created.CanManageBackups && created.HasSecurityQuestion);

        // The users page sends the stored question back with an empty answer.
        await host.PostOk<UserSummary>("users/save", new UserSaveRequest(created.Id, "jan", "Jan Nowak", string.Empty, false, true,
            "Kolor?", string.Empty, false, true, false, false));
        var users = await host.GetOk<List<UserSummary>>("users");
        var edited = Assert.Single(users, user => user.Id == created.Id);
        Assert.Equal("Jan Nowak", edited.DisplayName);
        Assert.True(edited.CanManageBackups && !edited.CanManageInventory);
        Assert.DoesNotContain("Hash", await host.Client.GetStringAsync("api/users"));
        // An empty password kept the old one.
        await host.PostOk<AuthStatusResponse>("auth/login", new AuthLoginRequest("jan", "haslo123"), host.NewClient());
        await host.PostOk<AuthRecoveryCodeResponse>("auth/recovery/verify", new AuthRecoveryVerifyRequest("jan", "zielony"));

        await host.PostOk<ApiMessageResponse>("users/delete", new UserDeleteRequest(created.Id));
        Assert.Single(await host.GetOk<List<UserSummary>>("users"));
    }

    [Fact]
    public async Task LoginAndRegistrationRules()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        var jan = await host.PostOk<UserSummary>("users/save", new UserSaveRequest(string.Empty, "jan", "Jan", "haslo123", false, false,
            "Kolor?", "zielony", false, false, false, false));

        var stranger = host.NewClient();
        Assert.Equal("Nieprawidłowy login lub hasło.",
            await TestHost.ReadError(await host.Post("auth/login", new AuthLoginRequest("admin", "zlehaslo"), stranger), HttpStatusCode.BadRequest));
        await TestHost.ReadError(await host.Post("auth/login", new AuthLoginRequest("jan", "haslo123"), stranger), HttpStatusCode.Forbidden);
        await TestHost.ReadError(await host.Post("auth/register",
            new AuthRegisterRequest("drugi", "Drugi", "haslo123", "Pytanie?", "odpowiedź"), stranger), HttpStatusCode.Forbidden);
        await TestHost.ReadError(await host.Post("auth/recovery/start", new AuthRecoveryStartRequest(jan.Login), stranger), HttpStatusCode.BadRequest);
        Assert.Equal(2, host.Database.GetUsers().Count);
    }

    [Fact]
    public async Task RecoveryRefusesAWrongAnswerAndAnExpiredOrUsedCode()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        await TestHost.ReadError(await host.Post("auth/recovery/verify", new AuthRecoveryVerifyRequest("admin", "Kraków")), HttpStatusCode.BadRequest);

        var code = await host.PostOk<AuthRecoveryCodeResponse>("auth/recovery/verify", new AuthRecoveryVerifyRequest("admin", "Gdańsk"));
        var usersPath = Path.Combine(host.AppDataRoot, "Database", "_system", "users.json");
        var users = JsonNode.Parse(File.ReadAllText(usersPath))!.AsArray();
        users[0]!["recoveryCodeExpiresAtIso"] = DateTime.Now.AddMinutes(-1).ToString("O");
        File.WriteAllText(usersPath, users.ToJsonString());
        await TestHost.ReadError(await host.Post("auth/recovery/reset", new AuthRecoveryResetRequest("admin", code.RecoveryCode, "nowehaslo")), HttpStatusCode.BadRequest);

        code = await host.PostOk<AuthRecoveryCodeResponse>("auth/recovery/verify", new AuthRecoveryVerifyRequest("admin", "Gdańsk"));
        await host.PostOk<ApiMessageResponse>("auth/recovery/reset", new AuthRecoveryResetRequest("admin", code.RecoveryCode, "nowehaslo"));
        await TestHost.ReadError(await host.Post("auth/recovery/reset", new AuthRecoveryResetRequest("admin", code.RecoveryCode, "innehaslo")), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task AccountManagementRules()
    {
        using var host = new TestHost();
        var admin = (await host.RegisterAdmin()).CurrentUser!;
        var jan = await host.LoginAsNewUser("jan");

        await TestHost.ReadError(await host.Post("users/save", new UserSaveRequest(string.Empty, "ewa", "Ewa", "haslo123", true, true,
            "Kolor?", "zielony", false, false, false, false), jan), HttpStatusCode.Forbidden);
        await TestHost.ReadError(await jan.GetAsync("api/users"), HttpStatusCode.Forbidden);
        await TestHost.ReadError(await host.Post("users/delete", new UserDeleteRequest(admin.Id)), HttpStatusCode.BadRequest);
        // Taking the administrator role from the only administrator is refused too.
        await TestHost.ReadError(await host.Post("users/save", new UserSaveRequest(admin.Id, "admin", "Administrator", string.Empty, false, true,
            string.Empty, string.Empty, false, false, false, false)), HttpStatusCode.BadRequest);
        await TestHost.ReadError(await host.NewClient().GetAsync("api/settings"), HttpStatusCode.Unauthorized);
        Assert.True(host.Database.GetUsers().Single(user => user.Login == "admin").IsAdmin);
    }
}
