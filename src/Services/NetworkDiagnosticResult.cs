/*
 * The outcome of one network diagnostic: the text to show, the tool's exit code when a program
 * ran, and whether the diagnostic succeeded.
 */
namespace ValsaNex.Services;

public sealed record NetworkDiagnosticResult(string Output, int? ExitCode, bool Completed);
