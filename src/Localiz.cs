// Короткие обращения к текстам игры (родной язык - русский)
public static class Localiz
{
    public static string G(string _key)
    {
        string _text = LocalizController.instance.GetGeneralDictString(_key);
        // Falls back to the key, so a missing entry shows its key.
        return string.IsNullOrEmpty(_text) ? _key : _text;
    }

    public static string Native(string _ru_text)
    {
        return _ru_text;
    }

    public static string Price(string _price)
    {
        return string.IsNullOrEmpty(_price) ? G("PriceUnavailable") : _price;
    }

    public static string Time(int _seconds)
    {
        // Example: 3725 gives 01:02:05; hours do not wrap, so 90000 gives 25:00:00.
        return string.Format("{0:00}:{1:00}:{2:00}", _seconds / 3600, _seconds / 60 % 60, _seconds % 60);
    }
}
