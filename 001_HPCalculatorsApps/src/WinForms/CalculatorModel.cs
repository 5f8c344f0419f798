namespace HPCalculators.WinForms;

/// <summary>
/// A calculator model by name and family.
/// </summary>
public sealed class CalculatorModel(string name, FamilyKind family)
{
    public static readonly CalculatorModel[] All =
    [
        new("HP-31E", FamilyKind.Spice),
        new("HP-32E", FamilyKind.Spice),
        new("HP-33E", FamilyKind.Spice),
        new("HP-33C", FamilyKind.Spice),
        new("HP-34C", FamilyKind.Spice),
        new("HP-37E", FamilyKind.Spice),
        new("HP-38E", FamilyKind.Spice),
        new("HP-38C", FamilyKind.Spice)
    ];

    public string Name { get; } = name;

    public FamilyKind Family { get; } = family;

    public override string ToString() => Name;
}
