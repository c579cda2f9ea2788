/*
 * The client of the SelroNix Learn server. One HttpClient with a bearer token; the token and the
 * account's email are kept in a file under the app's folder, so the next start is signed in.
 * Every failure becomes a LearnApiException: a transport failure has no status (Offline), and a
 * server error carries the status, code and message of its JSON answer. The code "signed_out"
 * clears the kept session and raises SignedOut. ServerOffset follows the Date of each answer.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SelroNix.Ui;
using SyteNor.Core;

namespace SyteNor.Api;

public sealed class LearnClient
{
    /// <summary>The product's own server, used when no other is set.</summary>
    public const string DefaultServer = "https://learn.selronix.example";

    private readonly HttpClient _http;
    private string? _token;

    public LearnClient(string? server = null)
    {
        Server = string.IsNullOrWhiteSpace(server) ? DefaultServer : server!.TrimEnd('/');
        _http = new HttpClient { BaseAddress = new Uri(Server + "/"), Timeout = TimeSpan.FromSeconds(30) };
        try
        {
            var kept = JsonSerializer.Deserialize<KeptSession>(File.ReadAllText(SessionFile), Json.Options);
            Email = kept?.Email;
            _token = kept?.Token;
        }
        catch { }
    }

    public string Server { get; }
    public string? Email { get; private set; }
    public bool HasSession => _token is not null;
    public TimeSpan ServerOffset { get; private set; }

    /// <summary>Raised when the server ends this PC's session, or on sign-out; may come from another thread.</summary>
    public event Action? SignedOut;

    private static string SessionFile => Path.Combine(AppFolders.Root, "session.json");

    public string WebUrl(string path) => Server + "/" + path;

    public async Task<SignInResult> SignInAsync(string email, string password, string? code, int? replace)
    {
        var answer = await SendAsync<SignInAnswer>(HttpMethod.Post, "api/signin",
            new { email, password, code, replace, device = Environment.MachineName });
        if (answer.Token is not null)
        {
            _token = answer.Token;
            Email = answer.Email ?? email;
            Keep();
        }
        return new SignInResult(answer.NeedsCode, answer.DeviceLimit ?? new List<DeviceInfo>(), answer.Email ?? email);
    }

    public async Task SignOutAsync()
    {
        try { await SendAsync<JsonElement>(HttpMethod.Post, "api/signout", null); }
        finally { Forget(); }
    }

    public Task<AccountInfo> AccountAsync() => SendAsync<AccountInfo>(HttpMethod.Get, "api/account", null);
    public Task<List<ExamInfo>> ExamsAsync() => SendAsync<List<ExamInfo>>(HttpMethod.Get, "api/exams", null);
    public Task<List<OpenSession>> OpenSessionsAsync() => SendAsync<List<OpenSession>>(HttpMethod.Get, "api/sessions/open", null);
    public Task<SessionPayload> SessionAsync(string id) => SendAsync<SessionPayload>(HttpMethod.Get, "api/sessions/" + Uri.EscapeDataString(id), null);
    public Task<SessionPayload> StartAsync(StartRequest request) => SendAsync<SessionPayload>(HttpMethod.Post, "api/sessions", request);
    public Task SaveProgressAsync(string id, Progress progress) => SendAsync<JsonElement>(HttpMethod.Put, "api/sessions/" + Uri.EscapeDataString(id) + "/progress", progress);
    public Task<ScoreReport> FinishAsync(string id, Progress progress) => SendAsync<ScoreReport>(HttpMethod.Post, "api/sessions/" + Uri.EscapeDataString(id) + "/finish", progress);

    public Task<ReviewItem> CheckAsync(string sessionId, string itemId, ItemResponse response) =>
        SendAsync<ReviewItem>(HttpMethod.Post, "api/sessions/" + Uri.EscapeDataString(sessionId) + "/check", new { itemId, response });

    public Task<List<ResultRow>> ResultsAsync() => SendAsync<List<ResultRow>>(HttpMethod.Get, "api/results", null);
    public Task<ScoreReport> ResultAsync(string id) => SendAsync<ScoreReport>(HttpMethod.Get, "api/results/" + Uri.EscapeDataString(id), null);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body)
    {
        using var request = new HttpRequestMessage(method, path);
        if (_token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json.Options);
        HttpResponseMessage response;
        try { response = await _http.SendAsync(request).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new LearnApiException(null, "offline", "SelroNix Learn can't be reached. Check the connection and try again.");
        }
        using (response)
        {
            if (response.Headers.Date is { } date) ServerOffset = date.UtcDateTime - DateTime.UtcNow;
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw Failure(response.StatusCode, text);
            return JsonSerializer.Deserialize<T>(text.Length == 0 ? "null" : text, Json.Options)!;
        }
    }

    private LearnApiException Failure(HttpStatusCode status, string text)
    {
        ErrorAnswer? error = null;
        try { error = JsonSerializer.Deserialize<ErrorAnswer>(text, Json.Options); } catch (JsonException) { }
        var failure = new LearnApiException(status, error?.Code ?? "http_" + (int)status,
            error?.Message ?? $"SelroNix Learn answered {(int)status} {status}.", error?.Data);
        if (failure.Code == "signed_out") Forget();
        return failure;
    }

    private void Keep()
    {
        try
        {
            Directory.CreateDirectory(AppFolders.Root);
            File.WriteAllText(SessionFile, JsonSerializer.Serialize(new KeptSession { Email = Email, Token = _token }, Json.Options));
        }
        catch { }
    }

    private void Forget()
    {
        if (_token is null) return;
        _token = null;
        Keep();
        SignedOut?.Invoke();
    }

    private sealed class KeptSession
    {
        public string? Email { get; set; }
        public string? Token { get; set; }
    }

    private sealed class SignInAnswer
    {
        public string? Token { get; set; }
        public string? Email { get; set; }
        public bool NeedsCode { get; set; }
        public List<DeviceInfo>? DeviceLimit { get; set; }
    }

    private sealed class ErrorAnswer
    {
        public string? Code { get; set; }
        public string? Message { get; set; }
        public JsonElement? Data { get; set; }
    }
}
