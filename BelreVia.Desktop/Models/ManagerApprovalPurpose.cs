/*
 * Reasons for which a manager approval can be requested.
 */
namespace BelreVia.Desktop.Models;

public enum ManagerApprovalPurpose
{
    PaymentShortfall,
    SettingsAccess,
    CashDrawer,
    RegisterOpenClose,
    ComplaintReopen
}
