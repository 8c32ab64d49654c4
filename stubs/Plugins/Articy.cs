// Stand-in of the articy:draft runtime's Articy.Unity.StringUtils: escapes line breaks as the two-char sequences \r and \n.
namespace Articy.Unity
{
    public static class StringUtils
    {
        public static string EscapeString(string _text)
        {
            return _text == null ? null : _text.Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
