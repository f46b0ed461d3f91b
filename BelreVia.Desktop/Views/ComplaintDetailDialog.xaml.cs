/*
 * Shows one complaint and sends its changes through ICallCenterDesktopApiClient using the given
 * access token. ShowComplaint draws both the first view and each complaint the server returns, and
 * it replaces the kept complaint so later requests use the newest copy. Save and state changes go
 * through SaveAsync. SaveAsync shows a status, redraws from the reply, sets Changed, and puts any
 * exception's message into the status text while the dialog stays open. A reopen first needs a
 * manager approval token. A replacement loads its options, asks for confirmation, and then creates
 * the order.
 */
using System.Windows;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Services;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services;

namespace BelreVia.Desktop.Views;

/// <summary>
/// Shows one complaint and lets the operator update it, move it to another state or create a
/// replacement order. Changed tells the owner whether anything was saved.
/// </summary>
public partial class ComplaintDetailDialog : Window
{
    private readonly ICallCenterDesktopApiClient _client;
    private readonly string _accessToken;
    private readonly string _operatorUsername;
    /// <summary>
    /// Not readonly, because each server reply replaces it, which keeps ids and the fallback values
    /// used by Save current.
    /// </summary>
    private ComplaintDetailDto _complaint;

    public ComplaintDetailDialog(
        ICallCenterDesktopApiClient client,
        string accessToken,
        string operatorUsername,
        ComplaintOptionsResponse options,
        ComplaintDetailDto complaint)
    {
        InitializeComponent();
        _client = client;
        _accessToken = accessToken;
        _operatorUsername = operatorUsername;
        _complaint = complaint;
        CategoryComboBox.ItemsSource = options.Categories;
        AssignedUserComboBox.ItemsSource = options.Users;
        ResolutionTypeComboBox.ItemsSource = options.ResolutionTypes;
        ShowComplaint(complaint);
    }

    public bool Changed { get; private set; }

    private void ShowComplaint(ComplaintDetailDto complaint)
    {
        _complaint = complaint;
        Title = "Complaint " + complaint.Name;
        SummaryText.Text =
            $"{complaint.Name} · {complaint.State} · {complaint.Priority}\n" +
            $"Customer: {complaint.CustomerName} · {complaint.CustomerPhone}\n" +
            $"Branch: {complaint.BranchName}\n" +
            $"Order: {complaint.CallCenterOrderName}{complaint.PosOrderName}\n" +
            $"Received: {complaint.CreatedAt} by {complaint.ReceivingOperatorName}\n" +
            $"Resolution: {complaint.ResolutionTypeName} {complaint.ResolutionNote} · action {complaint.ResolutionActionStatus}";
        // The combos are selected by value from the complaint's ids; if a value is not among the
        // options, the combo shows no selection and Save falls back to the complaint's own value.
        CategoryComboBox.SelectedValue = complaint.CategoryId;
        PriorityComboBox.SelectedValue = complaint.Priority;
        AssignedUserComboBox.SelectedValue = complaint.AssignedUserId;
        DescriptionTextBox.Text = complaint.Description;
        InternalNotesTextBox.Text = complaint.InternalNotes;
        EventsList.ItemsSource = complaint.Events;
    }

    /// <summary>
    /// This is an async void event handler, and SaveAsync catches the call's exceptions so they end
    /// up in StatusText.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // A field left unselected keeps the complaint's current value.
        await SaveAsync(() => _client.UpdateComplaintAsync(
            new ComplaintUpdateRequest(
                _complaint.Id,
                CategoryComboBox.SelectedValue as string ?? _complaint.CategoryId,
                PriorityComboBox.SelectedValue as string ?? _complaint.Priority,
                AssignedUserComboBox.SelectedValue as string ?? _complaint.AssignedUserId,
                DescriptionTextBox.Text.Trim(),
                InternalNotesTextBox.Text.Trim(),
                _operatorUsername),
            _accessToken));
    }

    private async void Transition_Click(object sender, RoutedEventArgs e)
    {
        if (TargetStateComboBox.SelectedValue is not string targetState)
        {
            StatusText.Text = "Choose the new state.";
            return;
        }

        // Reopening goes ahead only with a manager's approval token.
        var approvalToken = string.Empty;
        // Only "reopened" asks for approval; every other target state is sent with an empty
        // approval token.
        if (targetState == "reopened")
        {
            var reason = "Reopen complaint " + _complaint.Name;
            var approvalService = new OdooManagerApprovalService();
            // The approval call runs when the dialog passes in a credential; the request names
            // "complaint:" plus the id and the action "complaint_reopen", with all amounts zero.
            var approvalDialog = new ManagerApprovalDialog(reason, 0m, 0m, credential => approvalService.ApproveAsync(
                new ManagerApprovalRequest("complaint:" + _complaint.Id, "complaint_reopen", reason, 0m, 0m, 0m, credential)),
                ManagerApprovalPurpose.ComplaintReopen) { Owner = this };
            // The reopen goes ahead only when the dialog returns true, the result is approved and
            // its token is not blank; otherwise it stops before any server call.
            if (approvalDialog.ShowDialog() != true || approvalDialog.ApprovalResult?.Approved != true
                || string.IsNullOrWhiteSpace(approvalDialog.ApprovalResult.ApprovalToken))
            {
                StatusText.Text = "Reopen cancelled or manager approval rejected.";
                return;
            }

            approvalToken = approvalDialog.ApprovalResult.ApprovalToken;
        }

        await SaveAsync(() => _client.TransitionComplaintAsync(
            new ComplaintTransitionRequest(
                _complaint.Id,
                targetState,
                TransitionNoteTextBox.Text.Trim(),
                ResolutionTypeComboBox.SelectedValue as string ?? string.Empty,
                ResolutionNoteTextBox.Text.Trim(),
                ResolutionReferenceTextBox.Text.Trim(),
                approvalToken,
                _operatorUsername),
            _accessToken));
    }

    /// <summary>
    /// Replaces every line that can still be replaced, after the operator confirms the list.
    /// </summary>
    private async void Replacement_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Text = "Loading replacement options...";
            var options = await _client.GetComplaintReplacementOptionsAsync(_complaint.Id, _operatorUsername, _accessToken);
            // Only lines with a positive replaceable quantity are kept, and those lines are both
            // listed and sent.
            var lines = options.Lines.Where(line => line.ReplaceableQuantity > 0).ToList();
            if (!options.CanCreate || lines.Count == 0)
            {
                StatusText.Text = string.IsNullOrWhiteSpace(options.Message) ? "Nothing left to replace." : options.Message;
                return;
            }

            // The "0.##" format drops trailing zeros, so 2 shows as "2" and 1.5 as "1.5".
            var summary = string.Join("\n", lines.Select(line => $"{line.ReplaceableQuantity:0.##} × {line.ProductName}"));
            if (MessageBox.Show(this, "Create a replacement order for:\n" + summary, "Replacement Order", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                StatusText.Text = string.Empty;
                return;
            }

            // int.Parse throws on an OrderLineId that is not numeric, and the catch below shows
            // that message in StatusText.
            var result = await _client.CreateComplaintReplacementAsync(
                new ComplaintReplacementRequest(
                    _complaint.Id,
                    lines.Select(line => new ComplaintLineInput(int.Parse(line.OrderLineId), line.ReplaceableQuantity)).ToList(),
                    _operatorUsername),
                _accessToken);
            // The dialog is redrawn and Changed is set only after the create call returns.
            ShowComplaint(result.Complaint);
            Changed = true;
            StatusText.Text = result.Message;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Changed is set only after the call succeeds; on an exception both the shown complaint and
    /// Changed stay as they were.
    /// </summary>
    private async Task SaveAsync(Func<Task<ComplaintDetailDto>> call)
    {
        try
        {
            StatusText.Text = "Saving...";
            ShowComplaint(await call());
            Changed = true;
            StatusText.Text = "Saved.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Closing does not save; Changed still reports any earlier call that succeeded.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
