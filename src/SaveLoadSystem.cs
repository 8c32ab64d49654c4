/*
 * Keeps the whole player save as one JSON string in PlayerPrefs and exposes it as Data. Keys and
 * diamonds live in obscured values during play and are copied into Data only by Save, so
 * Data.Currencies is current only right after a Save. The constructor loads the save or creates
 * one; book progress is a list searched by book ID.
 */
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using Newtonsoft.Json;
using UnityEngine;

// Сохранение игрока: SaveLoadData целиком в одном ключе PlayerPrefs (Newtonsoft - из-за словарей)
public class SaveLoadSystem
{
    private const string SAVE_KEY   = "SaveLoadData";

    public SaveLoadData Data;
    /// <summary>
    /// Live keys and diamonds, kept at zero or more by SetCurrencies.
    /// </summary>
    private SafeCurrenciesData SafeCurrencies;

    public ObscuredInt Keys         { get { return SafeCurrencies.Keys; } }
    public ObscuredInt Diamonds     { get { return SafeCurrencies.Diamonds; } }

    public SaveLoadSystem()
    {
        string _json = PlayerPrefs.GetString(SAVE_KEY, string.Empty);
        // An empty save and an unreadable one both end in a new player's data.
        if (!string.IsNullOrEmpty(_json))
        {
            try
            {
                Data = JsonConvert.DeserializeObject<SaveLoadData>(_json);
            }
            catch (JsonException _e)
            {
                Debug.LogError("save is broken, a new one is made: " + _e.Message);
            }
        }
        bool _new_player            = Data == null;
        if (_new_player)
        {
            Data                    = NewPlayerData();
        }
        SafeCurrencies              = new SafeCurrenciesData();
        SafeCurrencies.Keys         = Data.Currencies.Keys;
        SafeCurrencies.Diamonds     = Data.Currencies.Diamonds;
        // A new save is written at once so the next launch finds it.
        if (_new_player)
        {
            Save();
        }
    }

    // настройки и ресурсы нового игрока
    private static SaveLoadData NewPlayerData()
    {
        SaveLoadData _d             = new SaveLoadData();
        _d.IsTutorialActive         = string.Empty;
        _d.Settings                 = new SettingsData { SoundIsEnable = true, MusicIsEnable = true };
        // New players start with 3 keys and 10 diamonds.
        _d.Currencies               = new CurrenciesData { Keys = 3, Diamonds = 10 };
        _d.KeysData                 = new RecoveringKeysData();
        _d.Stats                    = new UserStats { PlayerHasntStartedFirstStory = true };
        _d.Books                    = new List<BookLoadData>();
        _d.RecentBooks              = new List<string>();
        _d.AdData                   = new AdLoadData();
        _d.ABTestsData              = new List<ABTestUserData>();
        return _d;
    }

    public void Save()
    {
        // Currencies are copied in before serialising; otherwise the stored values would be those
        // from the last load.
        Data.Currencies.Keys        = SafeCurrencies.Keys;
        Data.Currencies.Diamonds    = SafeCurrencies.Diamonds;
        PlayerPrefs.SetString(SAVE_KEY, JsonConvert.SerializeObject(Data));
        PlayerPrefs.Save();
    }

    public void UpdateSettings(SettingsData _settings)
    {
        Data.Settings = _settings;
        Save();
    }

    // удаляет прохождения всех историй, ресурсы и покупки остаются
    public void ResetProgress()
    {
        Data.Books.Clear();
        Data.RecentBooks.Clear();
        Data.IsActiveChapter    = false;
        Data.ChapterAnalytics   = null;
        Data.IsTutorialActive   = string.Empty;
        Save();
    }

    public BookLoadData GetBookData(string _id)
    {
        // An unknown id gives a new object that is not in the list; changes persist only through
        // SetBookData.
        return Data.Books.Find(_b => _b.ID == _id) ?? new BookLoadData(_id);
    }

    public void SetBookData(string _id, BookLoadData _data)
    {
        // Replacing in place keeps one entry per book ID.
        int _ind = Data.Books.FindIndex(_b => _b.ID == _id);
        if (_ind != -1)
        {
            Data.Books[_ind] = _data;
        }
        else
        {
            Data.Books.Add(_data);
        }
        Save();
    }

    public void RemoveBookData(string _id)
    {
        Data.Books.RemoveAll(_b => _b.ID == _id);
        Save();
    }

    public void ChangeCurrencies(int _diamonds, int _keys, bool _save)
    {
        // Deltas are added, then clamped: 2 keys with -3 leave 0 keys. With _save false the stored
        // file keeps the old values until the next Save.
        SetCurrencies(SafeCurrencies.Diamonds + _diamonds, SafeCurrencies.Keys + _keys);
        if (_save)
        {
            Save();
        }
    }

    public void SetCurrencies(int _diamonds, int _keys)
    {
        SafeCurrencies.Diamonds = Mathf.Max(0, _diamonds);
        SafeCurrencies.Keys     = Mathf.Max(0, _keys);
    }

    public SafeCurrenciesData GetSafeCurrencies()
    {
        return SafeCurrencies;
    }

    // строка "недавние" (первая на главном экране): книги, которые есть в каталоге, последняя открытая - первой
    public ServerGenreData GetRecentBooks()
    {
        ServerGenreData _recent = new ServerGenreData();
        _recent.ID              = "Recent";
        // Unknown IDs are hidden from the row but kept in the save.
        _recent.Books           = Data.RecentBooks.FindAll(_id => GameController.instance.ServerM.getBookInfoByID(_id) != null);
        return _recent;
    }

    public void AddThisBookToRecent(string _id)
    {
        // Remove then insert keeps each ID once: adding C to [A, B, C] gives [C, A, B].
        Data.RecentBooks.Remove(_id);
        Data.RecentBooks.Insert(0, _id);
        Save();
    }

    public bool IsBookFinished(string _id)
    {
        return GetBookData(_id).Finished;
    }

    // номер последней пройденной главы (0 - ни одной): снимок LastDialogPhrase стоит на следующей главе
    public int GetCurrentChapterInBook(string _id)
    {
        StorySnapshot _snapshot = GetBookData(_id).GetSnapshot(ESnapshotType.LastDialogPhrase);
        // Example: a snapshot with CurrentChapterIndex 2 returns 2, so the chapter shown next is
        // 3.
        return _snapshot == null ? 0 : _snapshot.CurrentChapterIndex;
    }
}
