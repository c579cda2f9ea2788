/*
 * Defines the session payload that the practice screens work from. SessionPayload holds the exam
 * settings, the ExamItem list, the CaseStudy list and a Progress object. Progress records answers
 * keyed by string in Responses, along with the flag, checked and closed-section lists and the
 * current position. Every collection on the payload and on progress starts empty rather than null.
 */
namespace SyteNor.Core;

/// <summary>One exam question, exhibits and diagram kept separate from the stem.</summary>
public sealed class ExamItem
{
    public string Id { get; set; } = "";
    public int Seq { get; set; }
    public int Domain { get; set; }
    /// <summary>
    /// Defaults to "single" when not set.
    /// </summary>
    public string Type { get; set; } = "single";
    public string Stem { get; set; } = "";
    public string? CaseStudy { get; set; }
    public List<Exhibit>? Exhibits { get; set; }
    public List<Choice>? Options { get; set; }
    /// <summary>
    /// Choose and SelectCount are nullable, so items that don't use them leave them null.
    /// </summary>
    public int? Choose { get; set; }
    public List<Choice>? Items { get; set; }
    public List<Choice>? Targets { get; set; }
    public int? SelectCount { get; set; }
    public Diagram? Diagram { get; set; }
}

/// <summary>A case study shared by several items, with its tabs.</summary>
public sealed class CaseStudy
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public List<Exhibit> Tabs { get; set; } = new();
}

/// <summary>Everything the app needs to run a practice session.</summary>
public sealed class SessionPayload
{
    public string Id { get; set; } = "";
    public string ExamCode { get; set; } = "";
    public string ExamName { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Mode { get; set; } = "exam";
    public bool Sample { get; set; }
    public string Candidate { get; set; } = "";
    public List<DomainDefinition> Domains { get; set; } = new();
    public bool Timed { get; set; }
    public bool SectionLock { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime? DeadlineUtc { get; set; }
    public int Minutes { get; set; }
    public int PassScaled { get; set; }
    public List<ExamItem> Items { get; set; } = new();
    public List<CaseStudy> CaseStudies { get; set; } = new();
    public Progress Progress { get; set; } = new();
    /// <summary>
    /// Starts as "Open".
    /// </summary>
    public string State { get; set; } = "Open";

    /// <summary>
    /// Uses an ordinal, case-sensitive comparison: "exam" gives true, while "Exam" or "practice"
    /// give false.
    /// </summary>
    public bool IsExamMode => Mode == "exam";
}

/// <summary>Everything the candidate has answered and flagged so far.</summary>
public sealed class Progress
{
    /// <summary>
    /// The default string comparer is case-sensitive, so keys must match exactly.
    /// </summary>
    public Dictionary<string, ItemResponse> Responses { get; set; } = new();
    public List<string> Flags { get; set; } = new();
    public List<string> Checked { get; set; } = new();
    public List<string> ClosedSections { get; set; } = new();
    /// <summary>
    /// Zero on a new object.
    /// </summary>
    public int Current { get; set; }
}

/// <summary>One exam domain with its weight in the bank.</summary>
public sealed class DomainDefinition
{
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public int Weight { get; set; }
}
