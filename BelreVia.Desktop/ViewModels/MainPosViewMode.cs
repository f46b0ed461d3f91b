/*
 * Sections that the main POS screen can switch between, from catalog to settings.
 */
namespace BelreVia.Desktop.ViewModels;

public enum MainPosViewMode
{
    Catalog,
    Orders,
    Inbound,
    Notifications,
    Sync,
    Settings
}
