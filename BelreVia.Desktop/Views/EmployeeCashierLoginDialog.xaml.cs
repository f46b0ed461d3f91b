/*
 * Lets a user pick one of the supplied cashier employees and type a PIN. On log-in, the choice and
 * the PIN go into read-only properties and the dialog closes with a true result, so callers should
 * check that result before reading them.
 */
using BelreVia.Core.Entities;
using System.Collections.Generic;
using System.Windows;

namespace BelreVia.Desktop.Views;

public partial class EmployeeCashierLoginDialog : Window
{
    public string Pin { get; private set; } = string.Empty;

    public EmployeeCashierLoginDialog(IReadOnlyList<AllowedCashierEmployee> employees)
    {
        InitializeComponent();
        EmployeeComboBox.ItemsSource = employees;
        // With an empty list nothing is preselected, so log-in falls to the warning below.
        if (employees.Count > 0) EmployeeComboBox.SelectedIndex = 0;
    }

    public AllowedCashierEmployee? SelectedEmployee { get; private set; }

    private void LogIn_Click(object sender, RoutedEventArgs e)
    {
        if (EmployeeComboBox.SelectedItem is not AllowedCashierEmployee employee)
        {
            MessageBox.Show(this, "Select an employee cashier.", "Cashier Login", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SelectedEmployee = employee;
        Pin = PinBox.Password ?? string.Empty;
        DialogResult = true;
    }
}
