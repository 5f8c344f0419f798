/*
 * Launches the shared calculator app titled "Spice", listing only the Spice family.
 */
using HPCalculators.WinForms;

namespace HPCalculators.Apps;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs the UI thread in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        CalculatorApp.Run(new AppDefinition
        {
            Title = "Spice",
            Families = [FamilyKind.Spice]
        });
    }
}
