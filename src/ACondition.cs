/*
 * Parses one comparison statement from a branch's Expression into a variable name, an operator and
 * an integer value. The regex must match the whole string, so extra text or any other operator
 * leaves BadParse true and the other fields at their defaults. The value is read with
 * AInstruction.ParseValue, so true and false become 1 and 0.
 */
using System.Text.RegularExpressions;

public enum EChoiceEntryCompareType
{
    Equal,
    Less,
    LessOrEqual,
    More,
    MoreOrEqual,
    NonEqual
}

// Одно сравнение вида "Ns.Var <op> N", op: ==, !=, <, <=, >, >=
public class ACondition
{
    static readonly Regex Pattern = new Regex(@"^\s*(\w+\.\w+)\s*(==|!=|<=|>=|<|>)\s*(-?\d+|true|false)\s*$");

    public bool                    BadParse;
    public string                  Variable;
    public EChoiceEntryCompareType CompareType;
    public int                     Value;

    public ACondition(string _stmt)
    {
        Match _m = Pattern.Match(_stmt ?? string.Empty);
        BadParse = !_m.Success;
        if (BadParse)
        {
            return;
        }

        Variable = _m.Groups[1].Value;
        Value    = AInstruction.ParseValue(_m.Groups[3].Value);
        switch (_m.Groups[2].Value)
        {
            case "==": CompareType = EChoiceEntryCompareType.Equal; break;
            case "!=": CompareType = EChoiceEntryCompareType.NonEqual; break;
            case "<":  CompareType = EChoiceEntryCompareType.Less; break;
            case "<=": CompareType = EChoiceEntryCompareType.LessOrEqual; break;
            case ">":  CompareType = EChoiceEntryCompareType.More; break;
            // Only ">=" reaches this default, since the regex admits just the six listed
            // operators.
            default:   CompareType = EChoiceEntryCompareType.MoreOrEqual; break;
        }
    }
}
