namespace Plumber.Infrastructure.Http;

/// <summary>
/// The result of signing in.
/// Holds the token and the signed-in user's data.
/// </summary>
public sealed record LoginResult(
    string Token,
    Guid UserId,
    Guid StoreId,
    Guid BusinessId,
    string Role,
    string DisplayName);
