using Plumber.Domain.Billing;

namespace Plumber.Application.Billing;

/// <summary>Тариф, отдаваемый клиенту поверх API.</summary>
public sealed record PlanDto(
    Guid Id,
    string Code,
    string Name,
    BillingInterval Interval,
    decimal Amount,
    string Currency);
