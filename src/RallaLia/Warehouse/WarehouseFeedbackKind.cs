/*
 * Three feedback states: no feedback, saved, or rejected.
 */
namespace RallaLia.Warehouse;

public enum WarehouseFeedbackKind
{
    None,
    Saved,
    Rejected
}
