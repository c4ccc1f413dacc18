namespace Plumber.Application.Sync;

/// <summary>
/// Payload the backend pushes down to a store.
/// </summary>
public sealed record CatalogPushRequest(
    Guid StoreId,
    IReadOnlyList<CatalogItemDto> Items);

/// <summary>
/// One catalog entry in a push. Barcode, Currency and the descriptive fields may be null; Sku,
/// NameRu and BaseUnit may not.
/// </summary>
public sealed record CatalogItemDto(
    Guid Id,
    string Sku,
    string NameRu,
    string? Barcode,
    string BaseUnit,
    decimal Price,
    string? Currency,
    string? Manufacturer,
    string? Size,
    string? Material,
    string? Rating,
    string? Category,
    decimal StockBase);
