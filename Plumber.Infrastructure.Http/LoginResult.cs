using System.Text.Json.Serialization;

namespace Plumber.Infrastructure.Http;

/// <summary>
/// Resultado del login.
/// Contiene el token y los datos del usuario autenticado.
/// </summary>
public sealed record LoginResult(
    string Token,
    Guid UserId,
    Guid StoreId,
    Guid BusinessId,
    string Role,
    string DisplayName);
