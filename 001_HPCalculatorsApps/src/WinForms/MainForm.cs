namespace HPCalculators.WinForms;

/// <summary>
/// The main window: a model list, a display and a keypad. The calculator does the work;
/// the form only hands it the keys and shows its display.
/// </summary>
public sealed class MainForm : Form
{
    private static readonly string[] KeyLabels =
    [
        "ENTER", "CHS", "CLx", "÷",
        "7", "8", "9", "x",
        "4", "5", "6", "-",
        "1", "2", "3", "+",
        "0", "."
    ];

    private readonly ComboBox _models = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
    private readonly Label _modelName = new() { Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleCenter };
    private readonly Label _display = new()
    {
        Dock = DockStyle.Top,
        Height = 40,
        TextAlign = ContentAlignment.MiddleRight,
        Font = new Font(FontFamily.GenericMonospace, 16),
        BorderStyle = BorderStyle.Fixed3D,
        Padding = new Padding(4)
    };
    private RpnCalculator _calculator = new();

    public MainForm(AppDefinition definition)
    {
        Text = definition.Title;
        ClientSize = new Size(240, 330);

        var keypad = new FlowLayoutPanel { Dock = DockStyle.Fill };
        foreach (var key in KeyLabels)
        {
            var button = new Button { Text = key, Size = new Size(52, 40) };
            button.Click += (_, _) => Press(key);
            keypad.Controls.Add(button);
        }

        // Docked controls stack from the last added, so the list ends up on top.
        Controls.AddRange([keypad, _display, _modelName, _models]);

        _models.Items.AddRange(CalculatorModel.All.Where(m => definition.Families.Contains(m.Family)).ToArray());
        _models.SelectedIndexChanged += (_, _) =>
        {
            _modelName.Text = _models.SelectedItem.ToString();
            _calculator = new RpnCalculator();
            _display.Text = _calculator.Display;
        };
        _models.SelectedIndex = 0;
    }

    private void Press(string key)
    {
        _calculator.Press(key);
        _display.Text = _calculator.Display;
    }
}
