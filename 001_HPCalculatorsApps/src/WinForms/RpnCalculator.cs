using System.Globalization;

namespace HPCalculators.WinForms;

/// <summary>
/// An RPN calculator with a four-level stack X, Y, Z, T. Keys come in as their labels:
/// 0-9, ".", ENTER, CHS, CLx, +, -, x, ÷.
/// </summary>
public sealed class RpnCalculator
{
    // The digits typed so far, or null when no number is being entered.
    private string _entry;

    // False after ENTER and CLx, so the next number replaces X instead of lifting the stack.
    private bool _lift = true;

    private string _error;

    public double X { get; private set; }
    public double Y { get; private set; }
    public double Z { get; private set; }
    public double T { get; private set; }

    public string Display => _error ?? _entry ?? X.ToString("F4", CultureInfo.InvariantCulture);

    public void Press(string key)
    {
        _error = null;
        switch (key)
        {
            case "ENTER":
                Lift();
                EndEntry(lift: false);
                break;
            case "CLx":
                X = 0;
                EndEntry(lift: false);
                break;
            case "CHS":
                X = -X;
                if (_entry != null) _entry = _entry.StartsWith("-") ? _entry.Substring(1) : "-" + _entry;
                break;
            case "+": Operate((y, x) => y + x); break;
            case "-": Operate((y, x) => y - x); break;
            case "x": Operate((y, x) => y * x); break;
            case "÷":
                if (X != 0) Operate((y, x) => y / x);
                else
                {
                    // The harmless mistake: the stack stays as it was.
                    _error = "Error 0";
                    EndEntry(lift: true);
                }
                break;
            default:
                Type(key);
                break;
        }
    }

    private void Type(string key)
    {
        if (_entry == null)
        {
            if (_lift) Lift();
            _entry = "";
        }
        if (key == "." && _entry.Contains(".")) return;
        _entry += key;
        double.TryParse(_entry, NumberStyles.Float, CultureInfo.InvariantCulture, out var x);
        X = x;
    }

    private void Operate(Func<double, double, double> operation)
    {
        X = operation(Y, X);
        Y = Z;
        Z = T;
        EndEntry(lift: true);
    }

    private void Lift()
    {
        T = Z;
        Z = Y;
        Y = X;
    }

    private void EndEntry(bool lift)
    {
        _entry = null;
        _lift = lift;
    }
}
