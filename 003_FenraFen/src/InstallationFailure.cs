/*
 * A failure whose kind was decided where it happened. InstallationDiagnostics.Classify returns the
 * kind as it is, and ServerTime carries the server's clock for a Clock failure.
 */
namespace FenraFen;

internal sealed class InstallationFailure(InstallFailureKind kind, DateTimeOffset? serverTime = null)
    : Exception(kind.ToString())
{
    internal InstallFailureKind Kind { get; } = kind;
    internal DateTimeOffset? ServerTime { get; } = serverTime;
}

/// <summary>
/// The support report that InstallationDiagnostics.Describe builds and Record writes as JSON.
/// </summary>
internal sealed record InstallationDiagnostic(
    string Code,
    string Label,
    string Cause,
    string Action,
    DateTimeOffset Time,
    DateTimeOffset? ServerTime)
{
    /// <summary>The text shown in the window; internal, so Record leaves it out of the JSON.</summary>
    internal string UserMessage => $"{Cause} {Action}\nEtapa: {Label}. Referência: {Code}.";
}
