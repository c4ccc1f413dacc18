namespace Plumber.Application.Sync;

/// <summary>Body of a SaleCompleted outbox event; the server returns it as a recent receipt.</summary>
public sealed record SaleCompletedPayload(Guid SaleId, decimal Total, string Currency, DateTimeOffset CompletedAtUtc, int LineCount);
