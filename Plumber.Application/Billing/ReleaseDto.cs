namespace Plumber.Application.Billing;

/// <summary>Релиз, отдаваемый клиенту поверх API без утечки внутренних полей хранения.</summary>
public sealed record ReleaseDto(
    string Version,
    string Channel,
    string DownloadUrl,
    string Sha256,
    string? ReleaseNotes,
    bool IsRequired,
    DateTimeOffset PublishedAtUtc);
