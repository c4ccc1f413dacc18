/*
 * Immutable record of one app release, with its channel, download URL, Sha256 value and required
 * flag.
 */
namespace Plumber.Domain.Billing;

public sealed record AppRelease(
    Guid Id,
    string Version,
    string Channel,
    string DownloadUrl,
    string Sha256,
    string ReleaseNotes,
    bool IsRequired,
    DateTimeOffset PublishedAtUtc);
