/*
 * Base for view models that raise PropertyChanged, with CallerMemberName supplying the calling
 * property's name when none is passed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelreVia.Desktop.ViewModels;

public abstract class BaseViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false and raise no event, so bindings are not refreshed needlessly.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
