/*
 * The result of a hardware scan. A section is one query: its id and title, whether it succeeded,
 * the JSON array of records Windows returned (null when it failed) and the assessment line, which
 * holds the record count or the error. The report counts its successful and failed sections and
 * is complete when none failed.
 */
using System.Text.Json;

namespace ValsaNex.Services;

public sealed record HardwareDiagnosticSection(string Id, string Title, bool Successful, JsonElement? Data, string Assessment);

public sealed record HardwareDiagnosticReport(DateTime CapturedAtUtc, IReadOnlyList<HardwareDiagnosticSection> Sections)
{
    public int SuccessfulSections => Sections.Count(section => section.Successful);

    public int FailedSections => Sections.Count - SuccessfulSections;

    public bool Complete => FailedSections == 0;
}
