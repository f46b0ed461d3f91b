namespace BelreVia.Core.Entities;

/// <summary>
/// An employee who may sign in as cashier on this POS configuration.
/// </summary>
public class AllowedCashierEmployee
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Shown in the employee cashier login list.
    /// </summary>
    public string DisplayName => Name;
}
