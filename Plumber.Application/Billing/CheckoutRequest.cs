namespace Plumber.Application.Billing;

/// <summary>
/// Запрос на создание платежной сессии для тарифа.
/// PromoCode — опциональный промокод.
/// </summary>
public sealed record CheckoutRequest(
    Guid BusinessId,
    Guid PlanId,
    string SuccessUrl,
    string CancelUrl,
    string? PromoCode = null);
