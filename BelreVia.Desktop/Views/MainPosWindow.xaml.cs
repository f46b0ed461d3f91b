/*
 * Hosts the main point-of-sale window and adds controls to its layout at run time. After the view
 * model initializes, the window finds the session and VOID buttons by their visible text in the
 * visual tree. It takes over the close-session button's command and inserts cash-in, cash-out and
 * refund buttons beside them. A view-model PropertyChanged handler keeps those buttons' labels and
 * enabled state current, prints any pending closure receipt, and schedules a cashier-change
 * prompt. Running flags block re-entry into the refund and cash-movement handlers, and the first
 * close is intercepted so the cashier shift closes before the window does.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using BelreVia.Desktop.Services;
using BelreVia.Desktop.Services.Printing;
using BelreVia.Desktop.ViewModels;

namespace BelreVia.Desktop.Views;

public partial class MainPosWindow : Window
{
    /// <summary>
    /// Set once this window has handed off to the call-center window, so a repeated
    /// OnSourceInitialized returns at once.
    /// </summary>
    private bool _callCenterRouted;
    /// <summary>
    /// While false, the Closing handler cancels the close to run the shift close first. It becomes
    /// true after that finishes, or up front when routing to the call center, so the Close() there
    /// skips the shift close.
    /// </summary>
    private bool _cashierShiftCloseCompleted;
    /// <summary>
    /// Keeps at most one cashier-change prompt queued; cleared whenever CanSell becomes true.
    /// </summary>
    private bool _cashierPromptScheduled;
    /// <summary>
    /// Makes WireSessionControls run its insertion once, so the cash buttons are never added twice;
    /// WireRefundControl's flag below does the same for the refund button.
    /// </summary>
    private bool _sessionControlsWired;
    private bool _refundControlWired;
    /// <summary>
    /// Re-entry guards: while either is true, the matching button stays disabled and its click
    /// handler returns immediately.
    /// </summary>
    private bool _cashMovementRunning;
    private bool _refundRunning;
    /// <summary>
    /// The command that XAML bound to Close Session, held here so the click handler can run a
    /// safety check before invoking it.
    /// </summary>
    private ICommand? _closeSessionCommand;
    private Button? _openSessionButton;
    private Button? _closeSessionButton;
    private Button? _cashInButton;
    private Button? _cashOutButton;
    private Button? _refundButton;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (_callCenterRouted)
        {
            return;
        }
        // When no printing service is registered, printSettings is null, both comparisons below
        // fail, and the normal POS window stays.
        var printSettings = App.Services?.GetService(typeof(IPosPrintingService)) is IPosPrintingService printingService
            ? printingService.Settings
            : null;
        // Either runtime mode "CallCenter" or workstation type "call_center", compared ignoring
        // case, routes to the call-center window.
        var callCenterRequested = string.Equals(
                                      printSettings?.RuntimeMode,
                                      "CallCenter",
                                      StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(
                                      printSettings?.WorkstationType,
                                      "call_center",
                                      StringComparison.OrdinalIgnoreCase);
        if (!callCenterRequested)
        {
            return;
        }

        // Both flags are set before Close() so the Closing handler lets this window go without
        // closing a cashier shift.
        _callCenterRouted = true;
        _cashierShiftCloseCompleted = true;
        var replacement = new CallCenterWindow();
        // The application's MainWindow is pointed at the replacement before this window closes.
        System.Windows.Application.Current.MainWindow = replacement;
        replacement.Show();
        Close();
    }

    public MainPosWindow()
    {
        InitializeComponent();
        DataContext = new AuthenticatedMainPosViewModel();
        Loaded += MainPosWindow_Loaded;
        Closing += MainPosWindow_Closing;
    }

    private async void MainPosWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainPosViewModel viewModel)
        {
            return;
        }

        // Subscribing before InitializeAsync lets changes raised during initialization reach the
        // handler; updates tolerate buttons that are not yet wired because each one checks for
        // null.
        viewModel.PropertyChanged += MainPosViewModel_PropertyChanged;
        await viewModel.InitializeAsync();

        if (viewModel is AuthenticatedMainPosViewModel authenticatedViewModel)
        {
            await authenticatedViewModel.InitializeAuthenticatedAsync();
            // Session controls are wired only for the authenticated view model and only after both
            // initialization steps; the refund button is wired for any MainPosViewModel.
            WireSessionControls(authenticatedViewModel);
        }
        WireRefundControl(viewModel);
    }

    private void MainPosViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not AuthenticatedMainPosViewModel viewModel)
        {
            return;
        }

        // A change to any of these four capabilities refreshes both the session buttons and the
        // refund button.
        if (e.PropertyName is nameof(AuthenticatedMainPosViewModel.CanSell)
            or nameof(AuthenticatedMainPosViewModel.CanStartNewSession)
            or nameof(AuthenticatedMainPosViewModel.CanClosePosSession)
            or nameof(AuthenticatedMainPosViewModel.CanResumeClosure))
        {
            UpdateSessionControls(viewModel);
            UpdateRefundControl(viewModel);
        }

        // Each time CanStartNewSession turns true, a pending closure receipt print starts without
        // being awaited; that method catches its own exceptions.
        if (e.PropertyName == nameof(AuthenticatedMainPosViewModel.CanStartNewSession) && viewModel.CanStartNewSession)
        {
            _ = PrintPendingClosureReceiptAsync(viewModel);
        }

        // Selling becoming possible resets the prompt flag, so a later loss of selling can prompt
        // again.
        if (e.PropertyName == nameof(AuthenticatedMainPosViewModel.CanSell) && viewModel.CanSell)
        {
            _cashierPromptScheduled = false;
            return;
        }

        // A prompt is scheduled only on a SessionName change while selling is blocked, no prompt
        // is pending, the cashier can be changed, and the name is non-blank and not "unknown". A
        // name containing "No open session" also suppresses it.
        if (!(e.PropertyName == nameof(AuthenticatedMainPosViewModel.SessionName)
              && !viewModel.CanSell
              && !_cashierPromptScheduled
              && viewModel.CanChangeCashier
              && !string.IsNullOrWhiteSpace(viewModel.SessionName)
              && !viewModel.SessionName.Equals("unknown", StringComparison.OrdinalIgnoreCase))
            || viewModel.SessionName.Contains("No open session", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _cashierPromptScheduled = true;
        // BeginInvoke runs the command after the current notification finishes, so CanSell and
        // CanExecute are checked again at that later moment.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!viewModel.CanSell && viewModel.ChangeCashierCommand.CanExecute(null))
            {
                viewModel.ChangeCashierCommand.Execute(null);
            }
        }));
    }

    private async Task PrintPendingClosureReceiptAsync(AuthenticatedMainPosViewModel viewModel)
    {
        try
        {
            if (App.Services?.GetService(typeof(IPosPrintingService)) is not IPosPrintingService printingService)
            {
                return;
            }

            // A null result means there was nothing to print, so status and UI are left alone.
            var result = await SessionClosureReceiptCoordinator.PrintPendingAfterSuccessfulCloseAsync(printingService);
            if (result is null)
            {
                return;
            }

            if (result.Succeeded)
            {
                // Trim removes the leading space when the status was empty: "" plus " Closure
                // receipt printed." becomes "Closure receipt printed.".
                viewModel.LocalDraftStatus = (viewModel.LocalDraftStatus + " Closure receipt printed.").Trim();
                return;
            }

            // A skipped print is silent: no status change and no dialog.
            if (result.Skipped)
            {
                return;
            }

            // A failed print replaces the status and shows a warning. The text states the session
            // closed because this only runs after CanStartNewSession became true.
            var message = "POS session closed successfully, but the closure receipt did not print: " + result.Message;
            viewModel.LocalDraftStatus = message;
            MessageBox.Show(
                this,
                message,
                "Closure Receipt",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // The caller discards this task, so every exception must be caught here to be shown at
            // all.
            var message = "POS session closed successfully, but closure receipt printing failed: " + ex.Message;
            viewModel.LocalDraftStatus = message;
            MessageBox.Show(
                this,
                message,
                "Closure Receipt",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void WireSessionControls(AuthenticatedMainPosViewModel viewModel)
    {
        if (_sessionControlsWired)
        {
            return;
        }

        // Both buttons are matched by exact content text, ignoring case. If either is missing, the
        // status reports it and the wired flag stays false.
        _openSessionButton = FindButtonByContent(this, "Open Session");
        _closeSessionButton = FindButtonByContent(this, "Close Session");
        if (_openSessionButton is null || _closeSessionButton is null)
        {
            viewModel.LocalDraftStatus = "Session controls could not be initialized: Open/Close Session buttons were not found.";
            return;
        }

        // The XAML command is detached and kept, so a click runs CloseSessionButton_Click, which
        // checks local work before executing the command itself.
        _closeSessionCommand = _closeSessionButton.Command;
        _closeSessionButton.Command = null;
        _closeSessionButton.Click += CloseSessionButton_Click;

        // Cash buttons are added only when Close Session sits directly in a Panel. For example,
        // with Close Session at index 3, Cash In goes to 3 and Cash Out to 4, leaving Close
        // Session at 5 after them.
        if (VisualTreeHelper.GetParent(_closeSessionButton) is Panel parent)
        {
            var closeSessionIndex = parent.Children.IndexOf(_closeSessionButton);
            if (closeSessionIndex >= 0)
            {
                _cashInButton = CreateCashMovementButton("Cash In", "cash_in", CashMovementButton_Click);
                _cashOutButton = CreateCashMovementButton("Cash Out", "cash_out", CashMovementButton_Click);
                parent.Children.Insert(closeSessionIndex, _cashInButton);
                parent.Children.Insert(closeSessionIndex + 1, _cashOutButton);
            }
        }

        // Marked wired even if the cash buttons could not be inserted; UpdateSessionControls skips
        // any that are null.
        _sessionControlsWired = true;
        UpdateSessionControls(viewModel);
    }

    private void WireRefundControl(MainPosViewModel viewModel)
    {
        if (_refundControlWired)
        {
            return;
        }

        // The VOID button is the first button in depth-first order with a descendant TextBlock
        // whose text equals "VOID", ignoring case.
        var voidButton = FindButtonContainingText(this, "VOID");
        if (voidButton is null || VisualTreeHelper.GetParent(voidButton) is not Panel parent)
        {
            viewModel.LocalDraftStatus = "Refund control could not be initialized: VOID action was not found.";
            return;
        }

        var index = parent.Children.IndexOf(voidButton);
        if (index < 0)
        {
            return;
        }

        // Content is an icon line above a "REFUND" label; the named style is applied only if that
        // resource resolves.
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = "↩", FontSize = 30, HorizontalAlignment = HorizontalAlignment.Center });
        content.Children.Add(new TextBlock
        {
            Text = "REFUND",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        });
        _refundButton = new Button
        {
            Content = content,
            ToolTip = "Refund a completed POS order"
        };
        if (TryFindResource("TopActionButtonStyle") is Style actionStyle)
        {
            _refundButton.Style = actionStyle;
        }

        _refundButton.Click += RefundButton_Click;
        // The refund button goes directly after the VOID button in the same panel.
        parent.Children.Insert(index + 1, _refundButton);
        _refundControlWired = true;
        UpdateRefundControl(viewModel);
    }

    /// <summary>
    /// Tag carries the movement type ("cash_in" or "cash_out"), which the shared click handler
    /// reads back.
    /// </summary>
    private static Button CreateCashMovementButton(string content, string movementType, RoutedEventHandler handler)
    {
        var button = new Button
        {
            Content = content,
            Tag = movementType,
            Height = 30,
            Margin = new Thickness(0, 0, 6, 6),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 72
        };
        button.Click += handler;
        return button;
    }

    private void UpdateSessionControls(AuthenticatedMainPosViewModel viewModel)
    {
        if (_openSessionButton is not null)
        {
            // Label precedence: Resume Closure over New Session over Open Session.
            _openSessionButton.Content = viewModel.CanResumeClosure
                ? "Resume Closure"
                : (viewModel.CanStartNewSession ? "New Session" : "Open Session");
        }

        if (_closeSessionButton is not null)
        {
            // With its Command removed, the button no longer gets IsEnabled from WPF's command
            // support, so CanExecute is mirrored here on each update; a null command leaves it
            // disabled.
            _closeSessionButton.IsEnabled = _closeSessionCommand?.CanExecute(null) == true;
        }

        // Cash movements need selling allowed, a closable session, and no movement already
        // running.
        var cashMovementEnabled = !_cashMovementRunning
                                  && viewModel.CanSell
                                  && viewModel.CanClosePosSession;
        if (_cashInButton is not null)
        {
            _cashInButton.IsEnabled = cashMovementEnabled;
        }

        if (_cashOutButton is not null)
        {
            _cashOutButton.IsEnabled = cashMovementEnabled;
        }
    }

    private void UpdateRefundControl(MainPosViewModel viewModel)
    {
        if (_refundButton is not null)
        {
            // Disabled while a refund runs or while selling is not allowed.
            _refundButton.IsEnabled = !_refundRunning && viewModel.CanSell;
        }
    }

    private async void RefundButton_Click(object sender, RoutedEventArgs e)
    {
        if (_refundRunning || DataContext is not MainPosViewModel viewModel)
        {
            return;
        }

        // The flag is set and the button disabled before the first await, so a second click cannot
        // start another refund; finally restores both.
        _refundRunning = true;
        UpdateRefundControl(viewModel);
        try
        {
            var services = App.Services ?? throw new InvalidOperationException("POS Express services are unavailable.");
            var localDatabase = services.GetRequiredService<BelreVia.Application.Contracts.Persistence.ILocalDatabase>();
            var refundApi = services.GetRequiredService<BelreVia.Application.Contracts.Services.IRefundApiClient>();
            // A stored session with a non-blank access token is required; otherwise the throw
            // lands in the catch below and is shown to the user.
            var session = await localDatabase.GetSessionAsync();
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
            {
                throw new InvalidOperationException("Refund requires an active online POS Express session.");
            }

            // The local function captures the session token and is handed to the dialog for
            // further searches; the first list uses an empty query.
            async Task<IReadOnlyList<BelreVia.Application.Contracts.Api.RefundableOrderDto>> LoadAsync(string query)
            {
                var response = await refundApi.GetRefundableOrdersAsync(session.AccessToken, query);
                return response.Orders;
            }

            var initial = await LoadAsync(string.Empty);
            var dialog = new RefundDialog(initial, viewModel.PaymentMethods.ToList(), LoadAsync)
            {
                Owner = this
            };
            // Cancelling, or closing without an order and payment method, ends quietly with no
            // status change.
            if (dialog.ShowDialog() != true || dialog.SelectedOrder is null || dialog.SelectedPaymentMethod is null)
            {
                return;
            }

            var selectedOrder = dialog.SelectedOrder;
            // The reference is the first non-blank of local order number, POS reference, name and
            // id; it labels the approval and is the fallback for the original order name.
            var orderReference = FirstNonEmpty(selectedOrder.LocalOrderNumber, selectedOrder.PosReference, selectedOrder.Name, selectedOrder.Id);
            var approvalService = new OdooManagerApprovalService();
            // The dialog calls the callback with the entered credential. The request is keyed
            // "refund:" plus the order id and carries the estimated refund amount.
            var approvalDialog = new ManagerApprovalDialog(
                "Refund " + orderReference + ": " + dialog.RefundReason,
                dialog.EstimatedRefundAmount,
                0,
                credential => approvalService.ApproveAsync(new BelreVia.Desktop.Models.ManagerApprovalRequest(
                    "refund:" + selectedOrder.Id,
                    "settings_access",
                    "Refund " + orderReference + ": " + dialog.RefundReason,
                    dialog.EstimatedRefundAmount,
                    0,
                    dialog.EstimatedRefundAmount,
                    credential)),
                BelreVia.Desktop.Models.ManagerApprovalPurpose.SettingsAccess)
            {
                Owner = this
            };
            // The refund proceeds only when the dialog returns true, the result is approved, and
            // it carries a non-blank approval token.
            if (approvalDialog.ShowDialog() != true
                || approvalDialog.ApprovalResult?.Approved != true
                || string.IsNullOrWhiteSpace(approvalDialog.ApprovalResult.ApprovalToken))
            {
                viewModel.LocalDraftStatus = "Refund cancelled or manager approval rejected.";
                return;
            }

            // A new GUID in "N" format (32 hex digits, no hyphens) is generated per attempt and
            // sent with the approval token and chosen lines.
            var request = new BelreVia.Application.Contracts.Api.ExecuteRefundRequest(
                Guid.NewGuid().ToString("N"),
                selectedOrder.Id,
                dialog.SelectedPaymentMethod.Id,
                dialog.RefundReason,
                approvalDialog.ApprovalResult.ApprovalToken,
                dialog.RefundLines);
            var result = await refundApi.ExecuteRefundAsync(request, session.AccessToken);
            // An unsuccessful result becomes an exception so it shares the catch's status and
            // error dialog; a blank message becomes "Refund failed.".
            if (!result.Success)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Message) ? "Refund failed." : result.Message);
            }

            // N2 shows the amount with two decimals, e.g. 125.5 as "125.50"; the original name
            // falls back to the local reference.
            var message = $"Refund completed.\n\nOriginal: {FirstNonEmpty(result.OriginalOrderName, orderReference)}\n" +
                          $"Refund order: {result.RefundOrderName}\n" +
                          $"Amount: EGP {result.RefundAmount:N2}\n" +
                          $"Method: {result.PaymentMethodName}";
            viewModel.LocalDraftStatus = result.Message;
            MessageBox.Show(this, message, "Refund Completed", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            viewModel.LocalDraftStatus = ex.Message;
            MessageBox.Show(this, ex.Message, "Refund", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _refundRunning = false;
            UpdateRefundControl(viewModel);
        }
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, or an empty string if none: ("",
    /// null, "S-01") gives "S-01".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    private async void CloseSessionButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AuthenticatedMainPosViewModel viewModel || _closeSessionCommand is null)
        {
            return;
        }

        // A session already in closing control must be resumed through the open-session button,
        // not closed again.
        if (viewModel.CanResumeClosure)
        {
            viewModel.LocalDraftStatus = "POS session is already in closing control. Use Resume Closure.";
            return;
        }

        // A false result has already been reported to the user, so this just stops.
        if (!await IsLocalWorkSafeForSessionClosureAsync(viewModel))
        {
            return;
        }

        // CanExecute is checked again because state may have changed during the awaited check.
        if (_closeSessionCommand.CanExecute(null))
        {
            _closeSessionCommand.Execute(null);
        }
    }

    /// <summary>
    /// Returns true only when the durable sync queue has no unsafe orders and the draft store has
    /// no unsafe drafts. Any failure of the check also returns false, so closure never starts on an
    /// error.
    /// </summary>
    private async Task<bool> IsLocalWorkSafeForSessionClosureAsync(AuthenticatedMainPosViewModel viewModel)
    {
        try
        {
            var services = App.Services ?? throw new InvalidOperationException("POS Express services are unavailable.");
            var localDatabase = services.GetRequiredService<BelreVia.Application.Contracts.Persistence.ILocalDatabase>();
            var unsafeOrders = await localDatabase.GetUnsafeLocalOrderSummaryAsync();
            var unsafeDrafts = new SqliteLocalOrderDraftService().HasUnsafeBusinessDayDrafts();
            if (unsafeOrders.Count <= 0 && !unsafeDrafts)
            {
                return true;
            }

            var message = "POS session closure is blocked because this workstation still owns local work that has not safely reached Odoo.\n\n" +
                          $"Durable sync queue: {unsafeOrders.Count} order(s), {unsafeOrders.TotalAmount:0.00} total.\n" +
                          "UI draft store: " + (unsafeDrafts ? "pending/unsafe draft(s)" : "clear") + ".\n\n" +
                          "Sync or resolve the local work first, then close the session.";
            // Newlines become spaces for the one-line status, while the dialog keeps the line
            // breaks.
            viewModel.LocalDraftStatus = message.Replace("\n", " ");
            MessageBox.Show(
                this,
                message,
                "Session Close Blocked",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
        catch (Exception ex)
        {
            var message = "POS session closure safety check failed, so closure was not started: " + ex.Message;
            viewModel.LocalDraftStatus = message;
            MessageBox.Show(
                this,
                message,
                "Session Close Blocked",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    private async void CashMovementButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cashMovementRunning
            || DataContext is not AuthenticatedMainPosViewModel viewModel
            || sender is not Button button
            || button.Tag is not string movementType)
        {
            return;
        }

        // Both cash buttons are disabled for the whole operation and re-enabled in finally.
        _cashMovementRunning = true;
        UpdateSessionControls(viewModel);
        try
        {
            // A coordinator is built per click from this window and the workstation identity; its
            // returned string becomes the status.
            var coordinator = new CashMovementCoordinator(
                this,
                viewModel.WorkstationCode,
                viewModel.WorkstationName);
            viewModel.LocalDraftStatus = await coordinator.ExecuteAsync(movementType);
        }
        catch (Exception ex)
        {
            // The title comes from the tag: "cash_out" gives Cash Out, and any other value gives
            // Cash In.
            var title = string.Equals(movementType, "cash_out", StringComparison.OrdinalIgnoreCase)
                ? "Cash Out"
                : "Cash In";
            viewModel.LocalDraftStatus = ex.Message;
            MessageBox.Show(this, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _cashMovementRunning = false;
            UpdateSessionControls(viewModel);
        }
    }

    /// <summary>
    /// Depth-first, pre-order search comparing Content.ToString() to the text. A button whose
    /// content is a panel of TextBlocks will not match, but its children are still searched.
    /// </summary>
    private static Button? FindButtonByContent(DependencyObject root, string content)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Button button && string.Equals(button.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase))
            {
                return button;
            }

            var nested = FindButtonByContent(child, content);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the outermost button, in depth-first order, that has the text anywhere in its own
    /// subtree.
    /// </summary>
    private static Button? FindButtonContainingText(DependencyObject root, string text)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Button button && DescendantContainsText(button, text))
            {
                return button;
            }

            var nested = FindButtonContainingText(child, text);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks the root itself and then its descendants, using whole-text equality that ignores case
    /// rather than a substring test.
    /// </summary>
    private static bool DescendantContainsText(DependencyObject root, string text)
    {
        if (root is TextBlock textBlock && string.Equals(textBlock.Text, text, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            if (DescendantContainsText(VisualTreeHelper.GetChild(root, i), text))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An async void handler cannot hold the close open, so the first attempt is cancelled, the
    /// shift is closed, and Close() runs again with the flag set so it passes.
    /// </summary>
    private async void MainPosWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_cashierShiftCloseCompleted)
        {
            return;
        }

        e.Cancel = true;
        if (DataContext is MainPosViewModel viewModel)
        {
            await viewModel.CloseCashierShiftAsync();
        }

        _cashierShiftCloseCompleted = true;
        Close();
    }

    private void StatusBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click toggles the status details.
        if (e.ClickCount != 2)
        {
            return;
        }

        if (DataContext is MainPosViewModel viewModel)
        {
            viewModel.IsStatusDetailsVisible = !viewModel.IsStatusDetailsVisible;
        }
    }

    private void OrderContextHint_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2)
        {
            return;
        }

        // Handled keeps this double-click from reaching handlers further up the tree.
        e.Handled = true;
        ShowFullMessage("Order Context", (DataContext as MainPosViewModel)?.OrderContextHint);
    }

    private void LocalDraftStatus_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2)
        {
            return;
        }

        e.Handled = true;
        ShowFullMessage("Local Status", (DataContext as MainPosViewModel)?.LocalDraftStatus);
    }

    private void LastSyncStatus_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2)
        {
            return;
        }

        e.Handled = true;
        ShowFullMessage("Print Job Status", (DataContext as MainPosViewModel)?.LastSyncMessage);
    }

    /// <summary>
    /// A null or blank message shows "(No details available.)" instead of an empty box.
    /// </summary>
    private void ShowFullMessage(string title, string? message)
    {
        MessageBox.Show(
            this,
            string.IsNullOrWhiteSpace(message) ? "(No details available.)" : message,
            title,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
