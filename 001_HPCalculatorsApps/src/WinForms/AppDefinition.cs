namespace HPCalculators.WinForms;

/// <summary>
/// What one app shows: its window title and the families whose models it offers.
/// </summary>
public sealed class AppDefinition
{
    public string Title { get; set; } = "";

    public FamilyKind[] Families { get; set; } = [];
}
