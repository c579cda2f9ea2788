/*
 * Stand-in for the SelroNix Learn exam server (the maker's host, not served): a small HTTP server
 * on 127.0.0.1 answering what LearnClient asks, from the accounts and the exam bank in a data
 * file. It signs in (two-step code, two PCs per account), starts, saves, checks and scores
 * sessions, and keeps results in memory. Usage: ExamServer [--port 5080] [--data data.json]
 */
using System.Net;
using System.Text;
using System.Text.Json;
using SyteNor.Core;

var port = Arg("--port") ?? "5080";
var data = JsonSerializer.Deserialize<Bank>(File.ReadAllText(Arg("--data") ?? Path.Combine(AppContext.BaseDirectory, "data.json")), Json.Options)!;
var server = new Server(data);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Exam server stand-in listening on http://127.0.0.1:{port}/");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => server.Handle(context));
}

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

sealed class Bank
{
    public List<Account> Accounts { get; set; } = new();
    public List<BankExam> Exams { get; set; } = new();
}

sealed class Account
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Confirmed { get; set; } = true;
    /// <summary>The two-step code this account's authenticator gives; none means two-step is off.</summary>
    public string? Code { get; set; }
    public List<PassInfo> Passes { get; set; } = new();
    public List<DeviceInfo> Devices { get; set; } = new();
}

sealed class BankExam
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string? Description { get; set; }
    public int Minutes { get; set; }
    public int ItemCount { get; set; }
    public int PassScaled { get; set; }
    public decimal Price30 { get; set; }
    public decimal Price90 { get; set; }
    public int SampleCount { get; set; }
    public List<DomainDefinition> Domains { get; set; } = new();
    public List<CaseStudy> CaseStudies { get; set; } = new();
    public List<JsonElement> Items { get; set; } = new();
}

/// <summary>The parts of a bank item that stay on the server.</summary>
sealed class Marking
{
    public string Id { get; set; } = "";
    public AnswerKey Key { get; set; } = new();
    public string? Explanation { get; set; }
    public string? Reference { get; set; }
}

sealed class Run
{
    public string Email { get; set; } = "";
    public BankExam Exam { get; set; } = null!;
    public SessionPayload Session { get; set; } = null!;
    public ScoreReport? Report { get; set; }
}

sealed class Failure(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

sealed class Server(Bank bank)
{
    private readonly Dictionary<string, (Account Account, int Device)> _tokens = new();
    private readonly Dictionary<string, Run> _runs = new();
    private int _nextDevice = 1, _nextRun = 1;

    public async Task Handle(HttpListenerContext context)
    {
        var request = context.Request;
        object? answer;
        int status = 200;
        try
        {
            var body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
            lock (this) answer = Route(request.HttpMethod, request.Url!.AbsolutePath.Trim('/').Split('/'), body,
                request.Headers["Authorization"]?.Replace("Bearer ", ""));
        }
        catch (Failure failure)
        {
            status = failure.Status;
            answer = new { code = failure.Code, message = failure.Message };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            status = 400;
            answer = new { code = "bad_request", message = ex.Message };
        }
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer ?? new { }, Json.Options));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.Headers["Date"] = DateTime.UtcNow.ToString("r");
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private object? Route(string method, string[] path, string body, string? token)
    {
        T Body<T>() => JsonSerializer.Deserialize<T>(body, Json.Options) ?? throw new Failure(400, "bad_request", "The request had no body.");
        if (path is ["api", "signin"] && method == "POST") return SignIn(Body<SignIn>());
        if (!_tokens.TryGetValue(token ?? "", out var who))
            throw new Failure(401, "signed_out", "You've been signed out of SelroNix Learn on this PC.");
        var (account, device) = who;
        account.Devices.First(d => d.Id == device).LastSeenUtc = DateTime.UtcNow;
        return (method, path) switch
        {
            ("POST", ["api", "signout"]) => _tokens.Remove(token!),
            ("GET", ["api", "account"]) => new AccountInfo
            {
                Email = account.Email, Passes = account.Passes, TwoFactor = account.Code is not null,
                Devices = account.Devices.Select(d => new DeviceInfo { Id = d.Id, Name = d.Name, CreatedUtc = d.CreatedUtc, LastSeenUtc = d.LastSeenUtc, ThisDevice = d.Id == device }).ToList(),
            },
            ("GET", ["api", "exams"]) => bank.Exams.Select(e => Info(e, account)).ToList(),
            ("POST", ["api", "sessions"]) => Start(account, Body<StartRequest>()),
            ("GET", ["api", "sessions", "open"]) => _runs.Values.Where(r => r.Email == account.Email && r.Report is null).Select(r => new OpenSession
            {
                Id = r.Session.Id, Exam = r.Exam.Code, ExamName = r.Exam.Name, Mode = r.Session.Mode, Sample = r.Session.Sample,
                StartedUtc = r.Session.StartedUtc, DeadlineUtc = r.Session.DeadlineUtc, Items = r.Session.Items.Count,
            }).ToList(),
            ("GET", ["api", "sessions", var id]) => Open(account, id).Session,
            ("PUT", ["api", "sessions", var id, "progress"]) => Open(account, id).Session.Progress = Body<Progress>(),
            ("POST", ["api", "sessions", var id, "check"]) => Check(Open(account, id), Body<CheckRequest>()),
            ("POST", ["api", "sessions", var id, "finish"]) => Finish(Open(account, id), Body<Progress>()),
            ("GET", ["api", "results"]) => _runs.Values.Where(r => r.Email == account.Email && r.Report is not null)
                .OrderByDescending(r => r.Report!.FinishedUtc).Select(r => r.Report!).Select(r => new ResultRow
                {
                    Id = r.SessionId, Exam = r.ExamCode, ExamName = r.ExamName, Mode = r.Mode, Sample = r.Sample, StartedUtc = r.StartedUtc,
                    FinishedUtc = r.FinishedUtc, SecondsUsed = r.SecondsUsed, Correct = r.Correct, Total = r.Total, Scaled = r.Scaled,
                    PassScaled = r.PassScaled, Passed = r.Passed, State = r.State,
                }).ToList(),
            ("GET", ["api", "results", var id]) => _runs.TryGetValue(id, out var run) && run.Email == account.Email && run.Report is { } report
                ? report : throw new Failure(404, "not_found", "That result isn't on this account."),
            _ => throw new Failure(404, "not_found", $"No such call: {method} /{string.Join("/", path)}"),
        };
    }

    private object SignIn(SignIn request)
    {
        var account = bank.Accounts.FirstOrDefault(a => string.Equals(a.Email, request.Email.Trim(), StringComparison.OrdinalIgnoreCase));
        if (account is null || account.Password != request.Password)
            throw new Failure(401, "bad_password", "The email address or password isn't right.");
        if (!account.Confirmed)
            throw new Failure(403, "unconfirmed", "This account's email address isn't confirmed yet. Open the link in the email we sent.");
        if (account.Code is not null)
        {
            if (string.IsNullOrWhiteSpace(request.Code)) return new { needsCode = true };
            if (request.Code.Trim() != account.Code) throw new Failure(401, "bad_code", "That code isn't right. Enter the code your authenticator app shows now.");
        }
        var device = account.Devices.FirstOrDefault(d => d.Name == request.Device);
        if (device is null)
        {
            if (account.Devices.Count >= 2)
            {
                if (account.Devices.FirstOrDefault(d => d.Id == request.Replace) is not { } old)
                    return new { needsCode = false, deviceLimit = account.Devices };
                account.Devices.Remove(old);
                foreach (var gone in _tokens.Where(t => t.Value.Device == old.Id).Select(t => t.Key).ToList()) _tokens.Remove(gone);
            }
            device = new DeviceInfo { Id = _nextDevice++, Name = request.Device, CreatedUtc = DateTime.UtcNow, LastSeenUtc = DateTime.UtcNow };
            account.Devices.Add(device);
        }
        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = (account, device.Id);
        return new { token, email = account.Email };
    }

    private static DateTime? PassUntil(BankExam exam, Account account) =>
        account.Passes.Where(p => p.Exam == exam.Code && p.FromUtc <= DateTime.UtcNow).Select(p => (DateTime?)p.UntilUtc).Max();

    private static ExamInfo Info(BankExam e, Account account) => new()
    {
        Code = e.Code, Name = e.Name, Vendor = e.Vendor, Description = e.Description, Minutes = e.Minutes, ItemCount = e.ItemCount,
        PassScaled = e.PassScaled, Price30 = e.Price30, Price90 = e.Price90, BankSize = e.Items.Count, SampleCount = e.SampleCount,
        Domains = e.Domains, PassUntilUtc = PassUntil(e, account),
    };

    private static ExamItem Item(JsonElement e) => e.Deserialize<ExamItem>(Json.Options)!;
    private static Marking Marking(BankExam exam, string id) => exam.Items.Select(e => e.Deserialize<Marking>(Json.Options)!).First(m => m.Id == id);

    private SessionPayload Start(Account account, StartRequest request)
    {
        var exam = bank.Exams.FirstOrDefault(e => e.Code == request.Exam) ?? throw new Failure(404, "not_found", "There's no such exam.");
        var bank_ = exam.Items.Select(Item).ToList();
        List<ExamItem> items;
        if (request.Sample)
        {
            if (exam.SampleCount <= 0) throw new Failure(403, "no_sample", "This exam has no free sample.");
            items = bank_.Where(i => i.CaseStudy is null).Take(exam.SampleCount).ToList();
        }
        else
        {
            if (!(PassUntil(exam, account) > DateTime.UtcNow))
                throw new Failure(403, "no_pass", "You need a pass for this exam. Buy one on the website, or try the free sample.");
            items = request.Mode == "exam" ? bank_.Take(exam.ItemCount).ToList()
                : bank_.Where(i => (request.Domains is null || request.Domains.Contains(i.Domain)) && (request.IncludeCaseStudies || i.CaseStudy is null))
                    .Take(request.Count ?? exam.ItemCount).ToList();
            if (items.Count == 0) throw new Failure(400, "no_items", "No questions match that choice.");
        }
        var now = DateTime.UtcNow;
        var exam_ = request.Mode == "exam" && !request.Sample;
        var minutes = exam_ ? exam.Minutes : request.Timed ? Math.Max(1, exam.Minutes * items.Count / Math.Max(1, exam.ItemCount)) : 0;
        for (var i = 0; i < items.Count; i++) items[i].Seq = i + 1;
        var session = new SessionPayload
        {
            Id = "s" + _nextRun++, ExamCode = exam.Code, ExamName = exam.Name, Vendor = exam.Vendor, Mode = exam_ ? "exam" : "practice",
            Sample = request.Sample, Candidate = account.Email, Domains = exam.Domains, Timed = minutes > 0, SectionLock = exam_,
            StartedUtc = now, DeadlineUtc = minutes > 0 ? now.AddMinutes(minutes) : null, Minutes = minutes, PassScaled = exam.PassScaled,
            Items = items, CaseStudies = exam.CaseStudies.Where(c => items.Any(i => i.CaseStudy == c.Id)).ToList(),
        };
        _runs[session.Id] = new Run { Email = account.Email, Exam = exam, Session = session };
        return session;
    }

    private Run Open(Account account, string id)
    {
        if (!_runs.TryGetValue(id, out var run) || run.Email != account.Email) throw new Failure(404, "not_found", "That session isn't on this account.");
        if (run.Report is not null) throw new Failure(409, "finished", "That session has already ended.");
        return run;
    }

    private static bool Same(List<string>? a, List<string>? b, bool ordered) =>
        (a ?? new()).Count == (b ?? new()).Count && (ordered ? (a ?? new()).SequenceEqual(b ?? new()) : new HashSet<string>(a ?? new()).SetEquals(b ?? new()));

    private static ReviewItem Mark(BankExam exam, ExamItem item, ItemResponse? response)
    {
        var marking = Marking(exam, item.Id);
        var key = marking.Key;
        var correct = response is not null && item.Type switch
        {
            "single" or "multiple" => Same(response.Options, key.Options, false),
            "ordering" => Same(response.Order, key.Order, true),
            "matching" => key.Matches is { } m && response.Matches is { } r && m.Count == r.Count && m.All(kv => r.TryGetValue(kv.Key, out var v) && v == kv.Value),
            "hotspot" => Same(response.Regions, key.Regions, false),
            _ => false,
        };
        return new ReviewItem { Id = item.Id, Correct = correct, Response = response, Key = key, Explanation = marking.Explanation, Reference = marking.Reference };
    }

    private static ReviewItem Check(Run run, CheckRequest request)
    {
        if (run.Session.IsExamMode) throw new Failure(409, "exam_mode", "Answers are checked only in practice.");
        var item = run.Session.Items.FirstOrDefault(i => i.Id == request.ItemId) ?? throw new Failure(404, "not_found", "That question isn't in this session.");
        var progress = run.Session.Progress;
        if (progress.Checked.Contains(item.Id) && progress.Responses.TryGetValue(item.Id, out var kept)) return Mark(run.Exam, item, kept);
        progress.Responses[item.Id] = request.Response;
        progress.Checked.Add(item.Id);
        return Mark(run.Exam, item, request.Response);
    }

    private static ScoreReport Finish(Run run, Progress progress)
    {
        var session = run.Session;
        session.Progress = progress;
        var now = DateTime.UtcNow;
        var review = session.Items.Select(i => Mark(run.Exam, i, progress.Responses.TryGetValue(i.Id, out var r) ? r : null)).ToList();
        var correct = review.Count(r => r.Correct);
        var total = session.Items.Count;
        var target = session.PassScaled / 10;
        session.State = session.DeadlineUtc is { } deadline && now > deadline.AddMinutes(1) ? "Expired" : "Completed";
        var scaled = total == 0 ? 0 : (int)Math.Round(1000.0 * correct / total);
        return run.Report = new ScoreReport
        {
            SessionId = session.Id, ExamCode = session.ExamCode, ExamName = session.ExamName, Mode = session.Mode, Sample = session.Sample,
            Candidate = session.Candidate, StartedUtc = session.StartedUtc, FinishedUtc = now, SecondsUsed = (int)(now - session.StartedUtc).TotalSeconds,
            Correct = correct, Total = total, RawPercent = total == 0 ? 0 : correct * 100 / total, Scaled = scaled, PassScaled = session.PassScaled,
            Passed = scaled >= session.PassScaled, State = session.State, Review = review, Items = session.Items, CaseStudies = session.CaseStudies,
            Flags = progress.Flags,
            Domains = session.Domains.Select(d =>
            {
                var ids = session.Items.Where(i => i.Domain == d.Number).Select(i => i.Id).ToList();
                var right = review.Count(r => r.Correct && ids.Contains(r.Id));
                var percent = ids.Count == 0 ? 0 : right * 100 / ids.Count;
                return new DomainScore
                {
                    Number = d.Number, Name = d.Name, Correct = right, Total = ids.Count, Percent = percent,
                    Rating = percent >= target ? "Above target" : percent >= target - 15 ? "Near target" : "Below target",
                };
            }).ToList(),
        };
    }
}

sealed class SignIn
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string? Code { get; set; }
    public int? Replace { get; set; }
    public string Device { get; set; } = "";
}

sealed class CheckRequest
{
    public string ItemId { get; set; } = "";
    public ItemResponse Response { get; set; } = new();
}
