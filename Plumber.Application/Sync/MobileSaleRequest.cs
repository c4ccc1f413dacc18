namespace Plumber.Application.Sync;

/// <summary>
/// One row of a sale captured by the mobile POS.
/// </summary>
public sealed record MobileSaleLineDto(
    Guid ProductId,
    string NameRu,
    string Unit,
    decimal Quantity,
    decimal UnitPrice);

/// <summary>
/// Mobile-POS sale payload.
/// </summary>
public sealed record MobileSaleRequest(
    Guid SaleId,
    IReadOnlyList<MobileSaleLineDto> Lines,
    decimal Total,
    decimal Paid,
    string Currency,
    DateTimeOffset CompletedAtUtc);
