/*
 * Eight inventory movement reasons; Purchase is zero, so it is the default value.
 */
namespace Plumber.Domain;

public enum InventoryMovementReason
{
    Purchase,
    Sale,
    OwnerWithdrawal,
    Return,
    Correction,
    ExpirationLoss,
    DamageLoss,
    SyncReconciliation
}
