/*
 * Parses one assignment statement into a variable, an action and an integer value; the flow player
 * applies the parsed ones and skips the rest. Comparisons such as "a.b >= 3" or "a.b == 3" never
 * match this pattern, so they come out with BadParse true.
 */
using System.Text.RegularExpressions;

public enum DInstuctionAction
{
    Equal,
    Increment,
    Decrement
}

// Одна инструкция вида "Ns.Var = N", "Ns.Var += N", "Ns.Var -= N"
public class AInstruction
{
    static readonly Regex Pattern = new Regex(@"^\s*(\w+\.\w+)\s*(=|\+=|-=)\s*(-?\d+|true|false)\s*$");

    public bool              BadParse;
    public string            Variable;
    public DInstuctionAction ActionType;
    public int               Value;

    public AInstruction(string _stmt)
    {
        Match _m = Pattern.Match(_stmt ?? string.Empty);
        BadParse = !_m.Success;
        if (BadParse)
        {
            return;
        }

        Variable   = _m.Groups[1].Value;
        ActionType = _m.Groups[2].Value == "=" ? DInstuctionAction.Equal : (_m.Groups[2].Value == "+=" ? DInstuctionAction.Increment : DInstuctionAction.Decrement);
        Value      = ParseValue(_m.Groups[3].Value);
    }

    // логические значения articy: true = 1, false = 0
    public static int ParseValue(string _v)
    {
        // Digits outside the int range make int.Parse throw.
        return _v == "true" ? 1 : (_v == "false" ? 0 : int.Parse(_v));
    }
}
