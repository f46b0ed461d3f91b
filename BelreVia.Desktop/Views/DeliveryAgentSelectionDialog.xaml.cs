/*
 * Shows a modal list of delivery agents, preselecting the agent whose id matches the one passed
 * in, or else the first agent. Each DTO is wrapped in a private option that pairs a display label
 * with the original DTO. After the dialog returns true from Assign, the caller reads
 * SelectedAgent; Cancel returns false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Desktop.Views;

public partial class DeliveryAgentSelectionDialog : Window
{
    private readonly IReadOnlyList<DeliveryAgentOption> _agents;

    public DeliveryAgentSelectionDialog(IEnumerable<BranchCallCenterDeliveryAgentDto> agents, string? selectedAgentId = null)
    {
        InitializeComponent();
        _agents = agents.Select(DeliveryAgentOption.FromDto).ToList();
        AgentComboBox.ItemsSource = _agents;
        // A null or unmatched id falls back to the first agent; an empty list leaves nothing
        // selected, so Assign shows the prompt instead of closing.
        AgentComboBox.SelectedItem = _agents.FirstOrDefault(x => x.Id == selectedAgentId) ?? _agents.FirstOrDefault();
    }

    /// <summary>
    /// Read live from the combo box, so it is null whenever nothing is selected.
    /// </summary>
    public BranchCallCenterDeliveryAgentDto? SelectedAgent => (AgentComboBox.SelectedItem as DeliveryAgentOption)?.Source;

    private void Assign_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedAgent is null)
        {
            MessageBox.Show(this, "Select a delivery agent.", "Assign Delivery Agent", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private sealed class DeliveryAgentOption
    {
        public required string Id { get; init; }
        public required string DisplayName { get; init; }
        public required BranchCallCenterDeliveryAgentDto Source { get; init; }

        public static DeliveryAgentOption FromDto(BranchCallCenterDeliveryAgentDto dto)
        {
            // Blank parts are dropped, so name "Ana" with code "A7" and no phone becomes "Ana
            // [A7]".
            var codePart = string.IsNullOrWhiteSpace(dto.Code) ? "" : $" [{dto.Code}]";
            var phonePart = string.IsNullOrWhiteSpace(dto.Phone) ? "" : $" - {dto.Phone}";

            return new DeliveryAgentOption
            {
                Id = dto.Id,
                DisplayName = $"{dto.Name}{codePart}{phonePart}",
                Source = dto,
            };
        }
    }
}
