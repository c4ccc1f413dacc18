/*
 * Four promo code kinds, implicitly numbered zero to three in declaration order.
 */
namespace Plumber.Domain.Billing;

public enum PromoCodeKind
{
    PercentDiscount,
    AmountDiscount,
    ExtraTrialDays,
    FreeAccess
}
