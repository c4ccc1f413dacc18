/*
 * Five sync event types, implicitly numbered zero to four in declaration order.
 */
namespace Plumber.Domain;

public enum SyncEventType
{
    SaleCompleted,
    InventoryMovement,
    AuditEvent,
    InventoryCorrection,
    ReferenceDataChanged
}
