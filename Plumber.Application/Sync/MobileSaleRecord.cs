namespace Plumber.Application.Sync;

/// <summary>A sale received from the mobile POS.</summary>
public sealed record MobileSaleRecord(
    Guid SaleId,
    Guid StoreId,
    Guid CashierUserId,
    IReadOnlyList<MobileSaleLineDto> Lines,
    decimal Total,
    decimal Paid,
    string Currency,
    DateTimeOffset CompletedAtUtc,
    DateTimeOffset ReceivedAtUtc);
