/*
 * Exposes the running WPF application object as a static property.
 */
using System.Windows;

namespace BelreVia.Desktop.ViewModels;

internal static class Application
{
    public static System.Windows.Application Current => System.Windows.Application.Current;
}
