/*
 * Loads the general texts and the book name and chapter description texts from Resources into two
 * dictionaries in Awake, and serves lookups from them; book body texts come from
 * BundlesController, chapter strings before shared ones. Missing entries fall back to an empty
 * string or to the requested id, depending on the method. Countdown texts are built from the
 * seconds left, as measured by TimersController.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Тексты игры: общий словарь (Resources/LocalizTable), названия книг и описания глав (Resources/BookStrings), тексты книг из бандлов
public class LocalizController : MonoBehaviour
{
    public static LocalizController instance = null;

    private Dictionary<string, string> GeneralDict;
    private Dictionary<string, string> BookDict;

    void Awake()
    {
        instance        = this;
        GeneralDict     = new Dictionary<string, string>();
        BookDict        = new Dictionary<string, string>();
        // Indexer assignment: a repeated ID keeps the last row's text instead of throwing.
        foreach (LocalizTableData _d in Resources.Load<LocalizTable>("LocalizTable").dataArray)
        {
            GeneralDict[_d.ID] = _d.Text;
        }
        foreach (BookStringsData _d in Resources.Load<BookStrings>("BookStrings").dataArray)
        {
            BookDict[_d.Locaid] = _d.Text;
        }
    }

    public string GetCurrentLanguage()
    {
        return "ru";
    }

    public string GetGeneralDictString(string _key)
    {
        string _text;
        // Missing keys give an empty string; Localiz.G turns that into the key.
        return GeneralDict.TryGetValue(_key, out _text) ? _text : string.Empty;
    }

    public string GetShopItemName(EShopSection _section, int _n)
    {
        // The key is built from the enum name, e.g. Diamonds and 2 give ShopItemDiamonds2.
        return GetGeneralDictString("ShopItem" + _section + _n);
    }

    public string GetBookName(string _book_id)
    {
        string _text;
        return BookDict.TryGetValue("BookName_" + _book_id, out _text) ? _text : _book_id;
    }

    public string GetBookChapterDescription(string _book_id, int _chapter_n)
    {
        string _text;
        return BookDict.TryGetValue("ChapterDescription_" + _book_id + "_" + _chapter_n, out _text) ? _text : string.Empty;
    }

    // текст книги: строки текущей главы, затем общие строки книги, иначе сам id
    public string GetBookLocalizString(string _id)
    {
        // An empty chapter text counts as missing, so the shared value is tried next.
        string _text = BundlesController.instance.GetChapterStringsValue(_id);
        if (string.IsNullOrEmpty(_text))
        {
            _text = BundlesController.instance.GetSharedStringsValue(_id);
        }
        return string.IsNullOrEmpty(_text) ? _id : _text;
    }

    // время до выхода главы: "2 д. 5 ч." / "5 ч. 30 мин." / "30 мин."; _full - целой фразой
    public string GetLocalizedBookUpdateTimer(DateTime _date, bool _full)
    {
        // Example: 190800 s is at least 86400, so days are 2 and hours are 190800/3600 % 24 = 5;
        // under 60 s the minutes text shows 1.
        int _s          = SecondsTo(_date);
        string _gap;
        if (_s >= 86400)
        {
            _gap        = string.Format(GetGeneralDictString("TimerDaysHours"), _s / 86400, _s / 3600 % 24);
        }
        else if (_s >= 3600)
        {
            _gap        = string.Format(GetGeneralDictString("TimerHoursMinutes"), _s / 3600, _s / 60 % 60);
        }
        else
        {
            _gap        = string.Format(GetGeneralDictString("TimerMinutes"), Mathf.Max(1, _s / 60));
        }
        return _full ? string.Format(GetGeneralDictString("BookUpdateTimerFull"), _gap) : _gap;
    }

    // "2 д. 05:30"
    public string GetLocalizedBookUpdateTimerVariant2(DateTime _date)
    {
        int _s = SecondsTo(_date);
        // Example: 93900 s gives 1 day, 2 hours and 5 minutes.
        return string.Format(GetGeneralDictString("TimerVariant2"), _s / 86400, _s / 3600 % 24, _s / 60 % 60);
    }

    private int SecondsTo(DateTime _local_date)
    {
        return TimersController.Instance.GetLocalDiffInSeconds(_local_date.Ticks, false, true);
    }
}
