/*
 * Immutable record of a payment reported by hand for a business and plan, with payer details,
 * review status and a slot change defaulting to zero.
 */
namespace Plumber.Domain.Billing;

public sealed record ManualPaymentRequest(
    Guid Id,
    Guid BusinessId,
    Guid PlanId,
    Money Amount,
    string PayerName,
    string PayerPhone,
    string ReferenceNote,
    ManualPaymentRequestStatus Status,
    string AdminNote,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ReviewedAtUtc,
    int SlotDelta = 0);
