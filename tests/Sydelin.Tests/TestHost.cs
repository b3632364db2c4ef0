/*
 * Starts the license, database and static file server on a fresh temporary folder, then drives the
 * server's JSON API over HTTP for tests. The constructor builds everything in order, and the
 * properties expose the shared objects to each test. Client keeps its cookies, so a login or
 * registration made through it holds for its later calls. The request helpers prefix "api/", and
 * ReadOk and ReadError assert the status before deserializing the body. Dispose releases the
 * client and server before deleting the folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LanmeZa;

namespace Sydelin.Tests;

/// <summary>
/// Starts the program's objects as MainWindow_Loaded does, on a temporary app data folder, and
/// talks HTTP to the server.
/// </summary>
internal sealed class TestHost : IDisposable
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading; the same options
    /// serialize request bodies and read responses.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public TestHost()
    {
        // The GUID in "N" format (32 hex digits, no dashes) gives each host its own folder, so
        // tests never share license or database files.
        AppDataRoot = Path.Combine(Path.GetTempPath(), "sydelin-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(AppDataRoot);
        var contentRoot = ContentBootstrapper.PrepareContent();
        License = new LicenseService(AppDataRoot);
        Database = new DatabaseService(AppDataRoot);
        Database.RunScheduledBackup("start");
        // The server receives the already created database and license objects, so they must exist
        // before this line.
        Server = new StaticFileServer(contentRoot, Database, License);
        Server.Start();
        Client = NewClient();
    }

    public string AppDataRoot { get; }
    public LicenseService License { get; }
    public DatabaseService Database { get; }
    public StaticFileServer Server { get; }
    public HttpClient Client { get; }

    public HttpClient NewClient()
    {
        // BaseAddress is the server root from GetUri(""), and the handler's own CookieContainer
        // gives each client a separate session.
        return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = Server.GetUri(string.Empty) };
    }

    public async Task<HttpResponseMessage> Post(string path, object body, HttpClient? client = null)
    {
        return await (client ?? Client).PostAsJsonAsync("api/" + path, body, Json);
    }

    public async Task<T> PostOk<T>(string path, object body, HttpClient? client = null)
    {
        return await ReadOk<T>(await Post(path, body, client));
    }

    public async Task<T> GetOk<T>(string path, HttpClient? client = null)
    {
        return await ReadOk<T>(await (client ?? Client).GetAsync("api/" + path));
    }

    public static async Task<T> ReadOk<T>(HttpResponseMessage response)
    {
        // The body is read before the assert so a failure message can show the server's reply next
        // to the numeric status.
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        // The null-forgiving operator only silences the compiler; a body of "null" still yields
        // null.
        return JsonSerializer.Deserialize<T>(text, Json)!;
    }

    /// <summary>
    /// Asserts the status code and returns the message of the ApiMessageResponse.
    /// </summary>
    public static async Task<string> ReadError(HttpResponseMessage response, HttpStatusCode expected)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{(int)response.StatusCode}: {text}");
        return JsonSerializer.Deserialize<ApiMessageResponse>(text, Json)!.Message;
    }

    /// <summary>
    /// Registers the first account (an administrator) and keeps Client logged in as it.
    /// </summary>
    public Task<AuthStatusResponse> RegisterAdmin(string login = "admin", string password = "tajne123")
    {
        return PostOk<AuthStatusResponse>("auth/register", new AuthRegisterRequest(login, "Administrator", password, "Miasto urodzenia?", "Gdańsk"));
    }

    /// <summary>
    /// Creates an account through the administrator's client and returns a client logged in as it.
    /// </summary>
    public async Task<HttpClient> LoginAsNewUser(string login, bool isAdmin = false, bool canManageInventory = false, bool canManageBackups = false,
        bool canEditIssuedRecords = false, bool canManageSettings = false, bool canEditTemplates = false, bool canDeleteDocuments = false)
    {
        // The password is fixed and must match the one used to log in below.
        await PostOk<UserSummary>("users/save", new UserSaveRequest(string.Empty, login, login, "haslo123", isAdmin, true, "Kolor?", "zielony",
            canManageInventory, canManageBackups, false, canEditIssuedRecords, canManageSettings, canEditTemplates, canDeleteDocuments));
        var client = NewClient();
        await PostOk<AuthStatusResponse>("auth/login", new AuthLoginRequest(login, "haslo123"), client);
        return client;
    }

    /// <summary>
    /// Makes the 30-day trial of this app data folder end ten days ago.
    /// </summary>
    public void ExpireTrial()
    {
        // Overwrites the trial file: a start 40 days back and an end 10 days back make a 30-day
        // trial, with the current machine's hash from LicenseService.
        File.WriteAllText(Path.Combine(AppDataRoot, "License", "trial.json"), JsonSerializer.Serialize(new
        {
            deviceHash = LicenseService.GetDeviceHash(),
            startedAtUtc = DateTime.UtcNow.AddDays(-40).ToString("O"),
            trialUntilUtc = DateTime.UtcNow.AddDays(-10).ToString("O")
        }));
    }

    public void Dispose()
    {
        Client.Dispose();
        Server.Dispose();
        // An IOException is ignored so a file still in use cannot fail the test; the folder then
        // stays in the temp directory.
        try
        {
            Directory.Delete(AppDataRoot, true);
        }
        catch (IOException)
        {
        }
    }
}
