/*
 * Sale line kinds; Sale is zero, so it is the default value.
 */
namespace Plumber.Domain;

public enum SaleLineKind
{
    Sale,
    OwnerWithdrawal,
    Return
}
