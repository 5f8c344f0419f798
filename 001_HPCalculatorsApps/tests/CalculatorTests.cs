using HPCalculators.WinForms;
using Xunit;

namespace HPCalculators.Apps.Tests;

public class CalculatorTests
{
    private static MainForm SpiceForm() => new(new AppDefinition { Title = "Spice", Families = [FamilyKind.Spice] });

    private static RpnCalculator Press(params string[] keys)
    {
        var calculator = new RpnCalculator();
        foreach (var key in keys) calculator.Press(key);
        return calculator;
    }

    [Fact]
    public void SpiceAppListsOnlySpiceModels()
    {
        using var form = SpiceForm();
        var models = form.Controls.OfType<ComboBox>().Single();

        Assert.Equal("Spice", form.Text);
        Assert.Equal(ComboBoxStyle.DropDownList, models.DropDownStyle);
        Assert.Equal(
            ["HP-31E", "HP-32E", "HP-33E", "HP-33C", "HP-34C", "HP-37E", "HP-38E", "HP-38C"],
            models.Items.Cast<object>().Select(m => m.ToString()));
    }

    [Fact]
    public void KeypadCalculatesAndChoosingAModelClearsIt()
    {
        using var form = SpiceForm();
        form.Show();
        var models = form.Controls.OfType<ComboBox>().Single();
        var buttons = form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>();
        var labels = form.Controls.OfType<Label>();
        void Click(params string[] keys)
        {
            foreach (var key in keys) buttons.Single(b => b.Text == key).PerformClick();
        }

        models.SelectedIndex = 2;
        Click("1", "2", "ENTER", "3", "÷");
        Assert.Contains(labels, l => l.Text == "4.0000");
        Click("2", "x");
        Assert.Contains(labels, l => l.Text == "8.0000");

        models.SelectedIndex = 7;
        Assert.Contains(labels, l => l.Text == "HP-38C");
        Assert.Contains(labels, l => l.Text == "0.0000");
    }

    [Fact]
    public void DigitsAfterAnOperationLiftTheStackAndLoseT()
    {
        var calculator = Press("1", "ENTER", "2", "ENTER", "3", "ENTER", "4", "+", "5", ".", "5");

        Assert.Equal("5.5", calculator.Display);
        Assert.Equal([5.5, 7, 2, 1], new[] { calculator.X, calculator.Y, calculator.Z, calculator.T });
    }

    [Fact]
    public void DigitsAfterEnterOrClxReplaceX()
    {
        var calculator = Press("7", "ENTER", "8", "CLx", "9");

        Assert.Equal([9, 7, 0, 0], new[] { calculator.X, calculator.Y, calculator.Z, calculator.T });
    }

    [Fact]
    public void OperationsDropTheStackAndCopyT()
    {
        var calculator = Press("9", "ENTER", "8", "ENTER", "7", "ENTER", "6", "-");

        Assert.Equal("1.0000", calculator.Display);
        Assert.Equal([1, 8, 9, 9], new[] { calculator.X, calculator.Y, calculator.Z, calculator.T });
    }

    [Fact]
    public void ChsNegatesXWhileTypingAndAfter()
    {
        Assert.Equal("-12", Press("1", "CHS", "2").Display);
        Assert.Equal("-6.0000", Press("2", "ENTER", "3", "x", "CHS").Display);
    }

    [Fact]
    public void DivisionByZeroShowsErrorAndKeepsTheStack()
    {
        var calculator = Press("5", "ENTER", "1", "ENTER", "0", "÷");

        Assert.Equal("Error 0", calculator.Display);
        Assert.Equal([0, 1, 5, 0], new[] { calculator.X, calculator.Y, calculator.Z, calculator.T });
        calculator.Press("CLx");
        Assert.Equal("0.0000", calculator.Display);
    }
}
