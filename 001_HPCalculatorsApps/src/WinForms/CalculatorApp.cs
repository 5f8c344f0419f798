namespace HPCalculators.WinForms;

public static class CalculatorApp
{
    /// <summary>
    /// Opens the main window made from the definition and runs until it closes.
    /// </summary>
    public static void Run(AppDefinition definition)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(definition));
    }
}
