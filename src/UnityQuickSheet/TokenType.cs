/*
 * Names three token kinds, numbered 0 to 2: Comma, Quote and Value.
 */
namespace UnityQuickSheet
{
    public enum TokenType
    {
        Comma,
        Quote,
        Value
    }
}
