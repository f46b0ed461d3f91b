/*
 * Holds one chooser group's options and its single current selection, and raises change
 * notifications for SelectedOption and the derived HasSelection so that bound views refresh
 * together.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelreVia.Desktop.Models;

/// <summary>
/// A combo group in the chooser; one option is selected per group.
/// </summary>
public class ComboChoiceGroup : INotifyPropertyChanged
{
    private ComboChoiceOption? _selectedOption;

    public string ExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Sequence { get; set; }
    public bool IsRequired { get; set; }
    public int MinSelections { get; set; }
    public int MaxSelections { get; set; }
    public ObservableCollection<ComboChoiceOption> Options { get; } = new();

    public ComboChoiceOption? SelectedOption
    {
        get => _selectedOption;
        set
        {
            // The check compares references, so assigning the same option instance again raises no
            // events, while a different instance with equal values still counts as a change.
            if (ReferenceEquals(_selectedOption, value)) return;
            _selectedOption = value;
            OnPropertyChanged();
            // HasSelection has no setter of its own, so its change is raised here whenever the
            // selection moves.
            OnPropertyChanged(nameof(HasSelection));
        }
    }

    public bool HasSelection => SelectedOption is not null;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
