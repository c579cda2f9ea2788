/*
 * Defines the data shapes for the answering, scoring and account screens. ItemResponse and
 * AnswerKey share the same four collection members, and ReviewItem pairs one of each for an item.
 * ScoreReport gathers per-domain DomainScore rows, review items, the items and case studies
 * themselves, and flags into one object. ExamInfo.HasPass compares PassUntilUtc with the current
 * UTC time on every read, so a pass can lapse while the object is held, and a null or past date
 * gives false. JsonIgnore keeps HasPass out of serialised JSON, and apart from ItemResponse.Clone
 * the rest are plain settable properties.
 */
using System.Text.Json.Serialization;

namespace SyteNor.Core;

/// <summary>The candidate's answer to one item.</summary>
public sealed class ItemResponse
{
    /// <summary>
    /// All four collections are nullable and none is created by default, so on a fresh ItemResponse
    /// every one of them is null.
    /// </summary>
    public List<string>? Options { get; set; }
    public List<string>? Order { get; set; }
    public Dictionary<string, string>? Matches { get; set; }
    public List<string>? Regions { get; set; }

    /// <summary>
    /// Builds a copy with fresh lists and a fresh dictionary, so adding or removing entries on the
    /// clone leaves this instance untouched; a null member stays null rather than becoming empty.
    /// The elements are strings, so sharing them is enough: Options ["a","b"] clones to a new list
    /// ["a","b"].
    /// </summary>
    public ItemResponse Clone() => new()
    {
        Options = Options?.ToList(),
        Order = Order?.ToList(),
        Matches = Matches is null ? null : new Dictionary<string, string>(Matches),
        Regions = Regions?.ToList(),
    };
}

/// <summary>The correct answer to one item.</summary>
public sealed class AnswerKey
{
    /// <summary>
    /// Has the same member names and types as ItemResponse, but no Clone.
    /// </summary>
    public List<string>? Options { get; set; }
    public List<string>? Order { get; set; }
    public Dictionary<string, string>? Matches { get; set; }
    public List<string>? Regions { get; set; }
}

/// <summary>Outcome of one item for result review.</summary>
public sealed class ReviewItem
{
    public string Id { get; set; } = "";
    public bool Correct { get; set; }
    public ItemResponse? Response { get; set; }
    public AnswerKey? Key { get; set; }
    public string? Explanation { get; set; }
    public string? Reference { get; set; }
}

/// <summary>One domain's result.</summary>
public sealed class DomainScore
{
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public int Correct { get; set; }
    public int Total { get; set; }
    public int Percent { get; set; }
    public string Rating { get; set; } = "";
}

/// <summary>The score report produced when a session is submitted or ended.</summary>
public sealed class ScoreReport
{
    public string SessionId { get; set; } = "";
    public string ExamCode { get; set; } = "";
    public string ExamName { get; set; } = "";
    public string Mode { get; set; } = "";
    public bool Sample { get; set; }
    public string Candidate { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public DateTime FinishedUtc { get; set; }
    public int SecondsUsed { get; set; }
    public int Correct { get; set; }
    public int Total { get; set; }
    public int RawPercent { get; set; }
    public int Scaled { get; set; }
    public int PassScaled { get; set; }
    public bool Passed { get; set; }
    public string State { get; set; } = "";
    /// <summary>
    /// These collections start as empty lists, so a report built without them still enumerates as
    /// empty instead of throwing.
    /// </summary>
    public List<DomainScore> Domains { get; set; } = new();
    public List<ReviewItem> Review { get; set; } = new();
    public List<ExamItem> Items { get; set; } = new();
    public List<CaseStudy> CaseStudies { get; set; } = new();
    public List<string> Flags { get; set; } = new();
}

/// <summary>One exam's full definition.</summary>
public sealed class ExamInfo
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
    public int BankSize { get; set; }
    public int SampleCount { get; set; }
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public List<DomainDefinition> Domains { get; set; } = new();
    /// <summary>When the pass for this exam ends, if there is one.</summary>
    public DateTime? PassUntilUtc { get; set; }
    /// <summary>True while the pass is in effect (not serialised).</summary>
    [JsonIgnore]
    public bool HasPass => PassUntilUtc is { } until && until > DateTime.UtcNow;
}

/// <summary>A time-limited access pass on the account.</summary>
public sealed class PassInfo
{
    public string Exam { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime FromUtc { get; set; }
    public DateTime UntilUtc { get; set; }
}

/// <summary>The signed-in account.</summary>
public sealed class AccountInfo
{
    public string Email { get; set; } = "";
    /// <summary>
    /// Passes and Devices start as empty lists on a new account object.
    /// </summary>
    public List<PassInfo> Passes { get; set; } = new();
    public bool TwoFactor { get; set; }
    public List<DeviceInfo> Devices { get; set; } = new();
}

/// <summary>A remembered device.</summary>
public sealed class DeviceInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? AppVersion { get; set; }
    public bool ThisDevice { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
}

/// <summary>One row of the results list — a completed or ended session.</summary>
public sealed class ResultRow
{
    public string Id { get; set; } = "";
    public string Exam { get; set; } = "";
    public string ExamName { get; set; } = "";
    public string Mode { get; set; } = "";
    public bool Sample { get; set; }
    public DateTime StartedUtc { get; set; }
    /// <summary>
    /// Finish time, time used, correct count, scaled score and Passed are nullable here, unlike
    /// Total and PassScaled, so a row can exist without those values.
    /// </summary>
    public DateTime? FinishedUtc { get; set; }
    public int? SecondsUsed { get; set; }
    public int? Correct { get; set; }
    public int Total { get; set; }
    public int? Scaled { get; set; }
    public int PassScaled { get; set; }
    public bool? Passed { get; set; }
    public string State { get; set; } = "";
}

/// <summary>The session to resume, if any.</summary>
public sealed class OpenSession
{
    public string Id { get; set; } = "";
    public string Exam { get; set; } = "";
    public string ExamName { get; set; } = "";
    public string Mode { get; set; } = "";
    public bool Sample { get; set; }
    public DateTime StartedUtc { get; set; }
    /// <summary>
    /// Nullable, so an open session may carry no deadline.
    /// </summary>
    public DateTime? DeadlineUtc { get; set; }
    public int Items { get; set; }
}

/// <summary>Request body for starting a session.</summary>
public sealed class StartRequest
{
    public string Exam { get; set; } = "";
    /// <summary>
    /// Defaults to "exam", the exact string that SessionPayload.IsExamMode tests for.
    /// </summary>
    public string Mode { get; set; } = "exam";
    public bool Sample { get; set; }
    /// <summary>
    /// Count and Domains are nullable, so a request can leave them out entirely.
    /// </summary>
    public int? Count { get; set; }
    public List<int>? Domains { get; set; }
    public bool Timed { get; set; }
    public bool IncludeCaseStudies { get; set; }
}
