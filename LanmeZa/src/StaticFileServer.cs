/*
 * Serves the program's pages and JSON API on a loopback port. Start binds a free port and runs the
 * accept loop, and each connection is handled on the thread pool. ReadRequestAsync parses the one
 * request on the connection; paths under /api/ go to HandleApi and all others to ServeFile.
 * HandleApi looks the route up in _routes, which the constructor fills through the Map methods of
 * every partial file. It resolves the session cookie into a user and turns the handler's result or
 * exception into a JSON reply. Sessions live only in memory: they are created at login or
 * registration, renewed on each API request and dropped at logout or expiry.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LanmeZa;

/// <summary>
/// A small HTTP/1.1 server on 127.0.0.1 and a free port: it serves the pages of the content folder
/// and answers JSON under /api/. Each connection carries one request and is then closed.
/// </summary>
internal sealed partial class StaticFileServer : IDisposable
{
    private const string SessionCookieName = "sydelin_session";
    /// <summary>
    /// Once the buffer passes 64 KiB without a blank line, the request is dropped.
    /// </summary>
    private const int MaxHeaderBytes = 64 * 1024;
    /// <summary>
    /// Applies to Content-Length and to the running total of chunks.
    /// </summary>
    private const int MaxBodyBytes = 256 * 1024 * 1024;

    /// <summary>
    /// Web defaults: camelCase property names in replies, and names matched without regard to case
    /// when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// An extension not listed is served as application/octet-stream.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json; charset=utf-8",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".svg"] = "image/svg+xml",
        [".ico"] = "image/x-icon"
    };

    private readonly string _contentRoot;
    private readonly DatabaseService _databaseService;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Keyed by method and path, for example "POST calendar/save", without regard to case.
    /// </summary>
    private readonly Dictionary<string, ApiRoute> _routes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Concurrent because connections are handled in parallel on the thread pool.
    /// </summary>
    private readonly ConcurrentDictionary<string, AuthSession> _sessions = new();
    /// <summary>
    /// Cancelled by Dispose, which ends the accept loop.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private TcpListener? _listener;

    public StaticFileServer(string contentRoot, DatabaseService databaseService, LicenseService licenseService)
    {
        // Made absolute once, so the prefix check in ServeFile compares two full paths.
        _contentRoot = Path.GetFullPath(contentRoot);
        _databaseService = databaseService;
        _licenseService = licenseService;
        // Registering the same method and path twice keeps the later handler.
        MapAccountRoutes();
        MapRecordRoutes();
        MapMenuRoutes();
        MapSettingsRoutes();
        MapInventoryRoutes();
        MapKsefRoutes();
    }

    public void Start()
    {
        // Port 0 lets the system choose a free port; GetUri reads it back from the listener.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        // Not awaited; the loop runs until Dispose cancels it.
        _ = AcceptLoopAsync(_listener);
    }

    public Uri GetUri(string page)
    {
        // Start must have run first, or this throws.
        var port = ((IPEndPoint)(_listener ?? throw new InvalidOperationException("Serwer nie został uruchomiony.")).LocalEndpoint).Port;
        // The page name is escaped as a single segment, so a '/' inside it is sent as %2F.
        return new Uri($"http://127.0.0.1:{port}/{Uri.EscapeDataString(page)}");
    }

    public void Dispose()
    {
        _stopping.Cancel();
        _listener?.Stop();
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_stopping.Token);
            }
            catch (Exception) when (_stopping.IsCancellationRequested)
            {
                // Cancellation, or the listener stopped by Dispose, ends the loop quietly.
                return;
            }
            catch (SocketException)
            {
                // Any other socket error skips that connection and keeps accepting.
                continue;
            }

            // Not awaited, so a slow request does not hold up the next accept.
            _ = Task.Run(() => HandleConnectionAsync(client));
        }
    }

    private async Task HandleConnectionAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var request = await ReadRequestAsync(stream);
                if (request is null)
                {
                    // Malformed, oversized or cut-off requests close the connection without any
                    // reply.
                    return;
                }

                var response = request.Path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
                    ? HandleApi(request)
                    : ServeFile(request.Path);
                await WriteResponseAsync(stream, response);
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                // The page went away mid-request; nothing is left to answer.
            }
        }
    }

    private static async Task<ApiRequest?> ReadRequestAsync(NetworkStream stream)
    {
        var raw = new MemoryStream();
        int headerEnd;
        // The search covers the whole buffer each time, and bytes read past the blank line stay in
        // raw for the body.
        while ((headerEnd = raw.GetBuffer().AsSpan(0, (int)raw.Length).IndexOf("\r\n\r\n"u8)) < 0)
        {
            // Checked before each read, so the headers may reach 64 KiB plus one 16 KiB read
            // before the request is dropped.
            if (raw.Length > MaxHeaderBytes || !await ReadMoreAsync(stream, raw))
            {
                return null;
            }
        }

        var lines = Encoding.ASCII.GetString(raw.GetBuffer(), 0, headerEnd).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        // Only a method and a target are needed; the protocol version is not read.
        if (requestLine.Length < 2)
        {
            return null;
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            // A line without a colon is skipped; a repeated header keeps its last value.
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        var body = new MemoryStream();
        // The body starts just after the four bytes of the blank line.
        var position = headerEnd + 4;
        if (headers.TryGetValue("Transfer-Encoding", out var encoding) && encoding.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            // Each chunk is its size in hex on a line, the data and CRLF; a size of 0 ends the body.
            while (true)
            {
                int lineEnd;
                while ((lineEnd = raw.GetBuffer().AsSpan(position, (int)raw.Length - position).IndexOf("\r\n"u8)) < 0)
                {
                    if (!await ReadMoreAsync(stream, raw))
                    {
                        return null;
                    }
                }

                // Extensions after ';' are ignored; "1A" gives 26 bytes.
                var size = Convert.ToInt32(Encoding.ASCII.GetString(raw.GetBuffer(), position, lineEnd).Split(';')[0].Trim(), 16);
                position += lineEnd + 2;
                if (size == 0)
                {
                    break;
                }

                // Waits until the chunk data and its closing CRLF are both buffered.
                if (body.Length + size > MaxBodyBytes || !await ReadAtLeastAsync(stream, raw, position + size + 2))
                {
                    return null;
                }

                body.Write(raw.GetBuffer(), position, size);
                position += size + 2;
            }
        }
        else
        {
            // A missing or unparsable length means no body.
            var contentLength = headers.TryGetValue("Content-Length", out var lengthText) && int.TryParse(lengthText, out var length) ? length : 0;
            // A negative length or one above the limit drops the request.
            if (contentLength < 0 || contentLength > MaxBodyBytes || !await ReadAtLeastAsync(stream, raw, position + contentLength))
            {
                return null;
            }

            // Bytes past Content-Length are ignored.
            body.Write(raw.GetBuffer(), position, contentLength);
        }

        var target = requestLine[1];
        var queryStart = target.IndexOf('?');
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (queryStart >= 0)
        {
            // Each pair turns '+' into a space and is then unescaped. A key without '=' gets an
            // empty value, and a repeated key keeps its last value.
            foreach (var pair in target[(queryStart + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                query[Uri.UnescapeDataString(parts[0].Replace('+', ' '))] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty;
            }
        }

        return new ApiRequest
        {
            Method = requestLine[0].ToUpperInvariant(),
            Path = Uri.UnescapeDataString(queryStart >= 0 ? target[..queryStart] : target),
            Query = query,
            Headers = headers,
            Body = Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length)
        };
    }

    private static async Task<bool> ReadMoreAsync(NetworkStream stream, MemoryStream raw)
    {
        var chunk = new byte[16384];
        var read = await stream.ReadAsync(chunk);
        raw.Write(chunk, 0, read);
        // A read of 0 bytes means the peer closed the connection, which ends parsing.
        return read > 0;
    }

    private static async Task<bool> ReadAtLeastAsync(NetworkStream stream, MemoryStream raw, long length)
    {
        while (raw.Length < length)
        {
            if (!await ReadMoreAsync(stream, raw))
            {
                return false;
            }
        }

        return true;
    }

    private static async Task WriteResponseAsync(NetworkStream stream, HttpReply reply)
    {
        // Reason phrases cover the codes this server produces; any other code is labelled Internal
        // Server Error.
        var header = new StringBuilder()
            .Append("HTTP/1.1 ").Append(reply.StatusCode).Append(' ').Append(reply.StatusCode switch
            {
                200 => "OK",
                400 => "Bad Request",
                401 => "Unauthorized",
                403 => "Forbidden",
                404 => "Not Found",
                429 => "Too Many Requests",
                _ => "Internal Server Error"
            }).Append("\r\n")
            .Append("Content-Type: ").Append(reply.ContentType).Append("\r\n")
            .Append("Content-Length: ").Append(reply.Body.Length).Append("\r\n")
            .Append("Cache-Control: no-store\r\n")
            .Append("Connection: close\r\n");
        // Only the routes that start or end a session set a cookie.
        if (reply.SetCookie is not null)
        {
            header.Append("Set-Cookie: ").Append(reply.SetCookie).Append("\r\n");
        }

        header.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header.ToString()));
        await stream.WriteAsync(reply.Body);
    }

    private HttpReply ServeFile(string path)
    {
        // The bare root serves the login page.
        var relative = path.TrimStart('/');
        if (string.IsNullOrEmpty(relative))
        {
            relative = "login.html";
        }

        // The result is absolute, so "../" segments are already resolved before the prefix check.
        var fullPath = Path.GetFullPath(Path.Combine(_contentRoot, relative));
        // Only files inside the content folder are served, so "../" cannot reach anything else.
        if (!fullPath.StartsWith(_contentRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
        {
            return new HttpReply(404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Nie znaleziono strony."));
        }

        var contentType = ContentTypes.TryGetValue(Path.GetExtension(fullPath), out var type) ? type : "application/octet-stream";
        return new HttpReply(200, contentType, File.ReadAllBytes(fullPath));
    }

    private HttpReply HandleApi(ApiRequest request)
    {
        // The method and the path after /api/ with its outer slashes trimmed: "POST
        // /api/calendar/save/" becomes "POST calendar/save".
        var key = request.Method + " " + request.Path["/api/".Length..].Trim('/');
        if (!_routes.TryGetValue(key, out var route))
        {
            return Json(404, new ApiMessageResponse("Nieznane polecenie programu."));
        }

        try
        {
            // The cookie is read on every route, so routes that need no session still see the user
            // when one is logged in.
            request.SessionId = ReadCookie(request, SessionCookieName);
            request.User = request.SessionId is not null && TryTouchSession(request.SessionId, out var login)
                ? _databaseService.FindActiveUser(login)
                : null;
            if (route.RequiresSession && request.User is null)
            {
                return Json(401, new ApiMessageResponse("Sesja wygasła. Zaloguj się ponownie."));
            }

            var result = route.Handler(request);
            // A handler returning null is answered with an "OK" message.
            var reply = Json(200, result ?? new ApiMessageResponse("OK"));
            // Only set when the handler started or ended a session.
            reply.SetCookie = request.ResponseCookie;
            return reply;
        }
        catch (KsefRateLimitException ex)
        {
            return Json(429, new ApiMessageResponse(ex.Message));
        }
        catch (ArgumentException ex)
        {
            // Validation failures from the handlers and from Read land here as 400.
            return Json(400, new ApiMessageResponse(ex.Message));
        }
        catch (UnauthorizedAccessException ex)
        {
            // Failed Require checks, and CurrentUser with no user, land here as 403.
            return Json(403, new ApiMessageResponse(ex.Message));
        }
        catch (Exception ex)
        {
            // Any other exception becomes 500, and its message is shown to the page.
            return Json(500, new ApiMessageResponse(ex.Message));
        }
    }

    private static HttpReply Json(int statusCode, object value)
    {
        // Serialised by runtime type, so every property of the actual result object is written.
        return new HttpReply(statusCode, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), JsonOptions));
    }

    private static string? ReadCookie(ApiRequest request, string name)
    {
        if (!request.Headers.TryGetValue("Cookie", out var cookies))
        {
            return null;
        }

        // The cookie name must match exactly, case included; the first match wins.
        return cookies.Split(';')
            .Select(cookie => cookie.Trim().Split('=', 2))
            .Where(parts => parts.Length == 2 && parts[0] == name)
            .Select(parts => parts[1])
            .FirstOrDefault();
    }

    /// <summary>
    /// A session left idle for InactivityLockMinutes ends; every request renews it, and 0 minutes
    /// means it never ends while the program runs.
    /// </summary>
    private bool TryTouchSession(string sessionId, out string login)
    {
        // On false, login stays empty and the caller treats the request as anonymous.
        login = string.Empty;
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            return false;
        }

        if (session.ExpiresAtUtc < DateTime.UtcNow)
        {
            // An expired session is removed the first time it is seen after expiry.
            _sessions.TryRemove(sessionId, out _);
            return false;
        }

        login = session.Login;
        // Renewal reads the settings again, so a changed InactivityLockMinutes applies from the
        // next request.
        _sessions[sessionId] = CreateSession(login);
        return true;
    }

    private AuthSession CreateSession(string login)
    {
        var minutes = _databaseService.GetSettings().InactivityLockMinutes;
        return new AuthSession
        {
            Login = login,
            ExpiresAtUtc = minutes == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMinutes(minutes)
        };
    }

    private void StartSession(ApiRequest request, UserSummary user)
    {
        if (request.SessionId is not null)
        {
            _sessions.TryRemove(request.SessionId, out _);
        }

        // 32 random bytes give a 64-character hex session id.
        var sessionId = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        _sessions[sessionId] = CreateSession(user.Login);
        // HttpOnly keeps the id away from page scripts, and SameSite=Strict keeps it off requests
        // started by other sites.
        request.ResponseCookie = $"{SessionCookieName}={sessionId}; Path=/; HttpOnly; SameSite=Strict";
    }

    private void MapGet(string path, Func<ApiRequest, object?> handler, bool requiresSession = true)
    {
        // The key format must match the one built in HandleApi.
        _routes["GET " + path] = new ApiRoute(requiresSession, handler);
    }

    private void MapPost(string path, Func<ApiRequest, object?> handler, bool requiresSession = true)
    {
        _routes["POST " + path] = new ApiRoute(requiresSession, handler);
    }

    /// <summary>
    /// A write route: the licence is checked before the handler runs, so an expired trial keeps
    /// the data readable but refuses every save with the licence's message.
    /// </summary>
    private void MapWrite(string path, Func<ApiRequest, object?> handler)
    {
        MapPost(path, request =>
        {
            // Throws before the handler runs, so nothing is changed when writing is refused.
            _licenseService.EnsureWriteAllowed();
            return handler(request);
        });
    }

    /// <summary>
    /// Refusal becomes UnauthorizedAccessException, which HandleApi answers with 403.
    /// </summary>
    private static void Require(bool allowed, string message)
    {
        if (!allowed)
        {
            throw new UnauthorizedAccessException(message);
        }
    }

    private void MapAccountRoutes()
    {
        MapGet("auth/status", request => new AuthStatusResponse
        {
            HasUsers = _databaseService.HasUsers(),
            Authenticated = request.User is not null,
            CurrentUser = request.User
        }, requiresSession: false);
        MapPost("auth/register", request =>
        {
            // Registration logs the new user in at once.
            var user = _databaseService.RegisterFirstUser(request.Read<AuthRegisterRequest>());
            StartSession(request, user);
            return new AuthStatusResponse { HasUsers = true, Authenticated = true, CurrentUser = user };
        }, requiresSession: false);
        MapPost("auth/login", request =>
        {
            var login = request.Read<AuthLoginRequest>();
            var user = _databaseService.AuthenticateUser(login);
            StartSession(request, user);
            // "Remember me" rides on the same body; unticked, the stored login is forgotten.
            _databaseService.SaveRememberedCredentials(new RememberedCredentials
            {
                Remember = request.Read<RememberedCredentials>().Remember,
                Login = login.Login,
                Password = login.Password
            });
            return new AuthStatusResponse { HasUsers = true, Authenticated = true, CurrentUser = user };
        }, requiresSession: false);
        MapPost("auth/logout", request =>
        {
            if (request.SessionId is not null)
            {
                _sessions.TryRemove(request.SessionId, out _);
            }

            // An empty value with Max-Age=0 makes the browser drop the cookie.
            request.ResponseCookie = $"{SessionCookieName}=; Path=/; HttpOnly; SameSite=Strict; Max-Age=0";
            return new ApiMessageResponse("Wylogowano.");
        }, requiresSession: false);
        MapGet("auth/remembered", _ => _databaseService.GetRememberedCredentials(), requiresSession: false);
        MapPost("auth/recovery/start", request => _databaseService.StartPasswordRecovery(request.Read<AuthRecoveryStartRequest>()), requiresSession: false);
        MapPost("auth/recovery/verify", request => _databaseService.VerifyPasswordRecovery(request.Read<AuthRecoveryVerifyRequest>()), requiresSession: false);
        MapPost("auth/recovery/reset", request => _databaseService.ResetPasswordWithRecoveryCode(request.Read<AuthRecoveryResetRequest>()), requiresSession: false);

        MapGet("users", request =>
        {
            // Each account route checks for an administrator itself; being logged in is not
            // enough.
            Require(request.CurrentUser.IsAdmin, "Tylko administrator może zarządzać kontami.");
            return _databaseService.GetUsers();
        });
        MapPost("users/save", request =>
        {
            Require(request.CurrentUser.IsAdmin, "Tylko administrator może zarządzać kontami.");
            return _databaseService.SaveUser(request.Read<UserSaveRequest>());
        });
        MapPost("users/delete", request =>
        {
            Require(request.CurrentUser.IsAdmin, "Tylko administrator może zarządzać kontami.");
            // The caller's own login goes along, so DeleteUser can tell which account is making
            // the request.
            return _databaseService.DeleteUser(request.Read<UserDeleteRequest>(), request.CurrentUser.Login);
        });
    }

    private sealed record ApiRoute(bool RequiresSession, Func<ApiRequest, object?> Handler);

    /// <summary>
    /// SetCookie is set after the reply is built, once the handler has run.
    /// </summary>
    private sealed class HttpReply(int statusCode, string contentType, byte[] body)
    {
        public int StatusCode { get; } = statusCode;
        public string ContentType { get; } = contentType;
        public byte[] Body { get; } = body;
        public string? SetCookie { get; set; }
    }

    private sealed class ApiRequest
    {
        public string Method { get; init; } = "GET";
        public string Path { get; init; } = "/";
        public Dictionary<string, string> Query { get; init; } = new();
        public Dictionary<string, string> Headers { get; init; } = new();
        public string Body { get; init; } = string.Empty;
        /// <summary>
        /// Filled in during HandleApi, not by the parser.
        /// </summary>
        public string? SessionId { get; set; }
        public UserSummary? User { get; set; }
        public string? ResponseCookie { get; set; }

        /// <summary>
        /// The logged-in user; routes that need a session only run when there is one.
        /// </summary>
        public UserSummary CurrentUser => User ?? throw new UnauthorizedAccessException("Zaloguj się.");

        public string QueryValue(string name)
        {
            // A missing key gives an empty string, never null.
            return Query.TryGetValue(name, out var value) ? value : string.Empty;
        }

        public T Read<T>()
        {
            try
            {
                // A body of JSON null, or an empty one, fails as missing data; malformed JSON
                // fails as invalid data, and both become 400.
                return JsonSerializer.Deserialize<T>(Body, JsonOptions) ?? throw new ArgumentException("Brak danych w żądaniu.");
            }
            catch (JsonException)
            {
                throw new ArgumentException("Nieprawidłowe dane w żądaniu.");
            }
        }
    }
}
