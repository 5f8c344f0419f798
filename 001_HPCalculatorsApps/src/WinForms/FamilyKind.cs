namespace HPCalculators.WinForms;

/// <summary>
/// The calculator families an app can offer.
/// </summary>
public enum FamilyKind
{
    Spice
}
