/*
 * Loads and saves the PrintSettings used for printing.
 */
namespace BelreVia.Desktop.Services.Printing;

public interface IPrintSettingsStore
{
    PrintSettings Load();

    void Save(PrintSettings settings);
}
