/*
 * Serializable save data: settings, currency balances, ad counters, user statistics, A/B test
 * states, per-chapter analytics and per-book progress. ChapterAnalyticsData keeps matching earned
 * and spent dictionaries for one chapter run, with helpers to restart, copy and report them.
 * BookLoadData holds one book's story snapshots, both by type and by chapter, plus the bin
 * version, the downloaded chapter versions and a cached asset grid used to decide whether chapter
 * assets changed. InitFirstDownload and SetAssetsGrid must run before the version and grid
 * methods, because those methods use their collections directly. SafeCurrenciesData stores
 * balances with the anti-cheat library's obscured integer type.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

//Класс для хранения стадчьных данных юзера 
[Serializable]
public class SettingsData
{
    public bool SoundIsEnable;
    public bool MusicIsEnable;
    public bool LangIsEnglish;

    public bool TesterModeDBGState;
    public bool TesterModeVIPState;
}

[Serializable]
public class CurrenciesData
{
    public int Diamonds;
    public int Keys;
}
[Serializable]
public class ABTestUserData
{
    public ABTestsIDE ID;
    public ABTestsState State;
    public int Value;
}

[Serializable]
public class SaveLoadData
{
    public bool VIPSubscriptionState;
    /// <summary>
    /// Stored as a string, not a bool.
    /// </summary>
    public string IsTutorialActive;

    public SettingsData Settings;
    public CurrenciesData Currencies;
    public bool IsActiveChapter;
    public ChapterAnalyticsData ChapterAnalytics;
    public RecoveringKeysData KeysData;
    public UserStats Stats;

    public List<BookLoadData> Books;
    public List<string> RecentBooks;

    public AdLoadData AdData;
    public List<ABTestUserData> ABTestsData;
}
public class RecoveringKeysData
{
    public bool IsRecoveringKeysActive;
    /// <summary>
    /// A long timer value; the code here does not fix its unit.
    /// </summary>
    public long RecoveringNextKeyFinishTimer;
}

//хранилище счетчиков рекламных событий 
[Serializable]
public class AdLoadData
{
    /// <summary>
    /// Each ad counter pairs a period end value with a count for that period.
    /// </summary>
    public double GetDiamonds_DayEnd;
    public int GetDiamonds_DayCount;

    public double ReduceKeysWaiting_DayEnd;
    public int ReduceKeysWaiting_DayCount;
}

[Serializable]
public class UserStats
{
    public float PlayedTime;
    public bool MadeFakePurchases;
    public bool AskGenderEventWasSent;
    public bool PlayerHasChosenGender;
    public string PlayerFirstStory;
    public bool PlayerHasChosenFirstStory;
    public bool PlayerHasntStartedFirstStory;
    public bool PlayerHasHadVIPEver;
    public bool LastShopOpeningWasFromMenu;
    public string LastOpenedStoryID;
    public string LastPhraseTechId;
    public int LastOpenedChapterN;
    public int TotalChaptersCount;
    public int TotalShopOpeningsCount;

    //RATE+++
    public bool PlayerConfirmedPush;
    public bool PlayerConfirmedRate;
    public bool PlayerWasShownSocial;
    public int ChaptersFromAskRate;
    public int ChaptersFromAskSocial;
    public int RateWindowCancelCount;
}

//Класс для хранения данных аналитики конкретной главы
[Serializable]
public class ChapterAnalyticsData
{
    public string UniqueID;
    /// <summary>
    /// Set by the constructor as book id, chapter and version; for book "b1", version "3" and
    /// chapter 2 it becomes "b1-2-v3".
    /// </summary>
    public string Identifier; //AJUID+chapter+bookver

    public float Duration;
    public Dictionary<string, int> EarnedCurrencies;
    public Dictionary<string, int> SpentCurrencies;
    /// <summary>
    /// Parameterless constructor used by Copy and deserializers; it leaves both dictionaries null.
    /// </summary>
    public ChapterAnalyticsData()
    {

    }
    public ChapterAnalyticsData(string _book_id, string _book_ver, int _chapter_n, List<string> _curs)
    {
        Identifier = _book_id + "-" + _chapter_n + "-v" + _book_ver;
        UniqueID = _book_id;
        Duration = 0;
        EarnedCurrencies = new Dictionary<string, int>();
        SpentCurrencies = new Dictionary<string, int>();

        // Both dictionaries get the same keys starting at zero, which ChangeCurrency and
        // RestartChapter rely on.
        for (int i = 0; i < _curs.Count; i++)
        {
            EarnedCurrencies.Add(_curs[i], 0);
            SpentCurrencies.Add(_curs[i], 0);
        }
    }
    /// <summary>
    /// Zero and positive amounts add to earned; a negative amount adds its magnitude to spent, so
    /// -5 raises spent by 5. The currency name must already be a key, or the indexer throws.
    /// </summary>
    public void ChangeCurrency(string _name, int _value)
    {
        if (_value >= 0)
        {
            EarnedCurrencies[_name] += _value;
        }
        else
        {
            SpentCurrencies[_name] -= _value;
        }
    }

    public void RestartChapter()
    {
        // Keys are collected first because assigning to a dictionary while enumerating it throws;
        // currencies whose names contain "Keys" or "Premium" keep their totals.
        List<string> temp = new List<string>();
        foreach (KeyValuePair<string, int> _cur in EarnedCurrencies)
        {
            if (_cur.Key.Contains("Keys") || _cur.Key.Contains("Premium"))
            {
                continue;
            }
            temp.Add(_cur.Key);
        }
        for (int i = 0; i < temp.Count; i++)
        {
            EarnedCurrencies[temp[i]] = 0;
            SpentCurrencies[temp[i]] = 0;
        }
    }

    public void AddTimer(float _td)
    {
        Duration += _td;
    }

    public Dictionary<string, int> GetSpentResources()
    {
        // Works on a copy so the stored spent totals gain no "Duration" entry; duration is rounded
        // up, so 12.2 seconds reports 13. Add throws if a currency is itself named "Duration".
        Dictionary<string, int> result = new Dictionary<string, int>(SpentCurrencies);
        result.Add("Duration", Mathf.CeilToInt(Duration));
        return result;
    }
    public Dictionary<string, int> GetEarnedResources()
    {
        // Returns the live dictionary, so any change by the caller alters this record.
        return EarnedCurrencies;
    }

    public ChapterAnalyticsData Copy()
    {
        ChapterAnalyticsData result = new ChapterAnalyticsData();

        result.Identifier = this.Identifier;
        result.UniqueID = this.UniqueID;
        // New dictionaries are made so the copy and the original change independently.
        result.EarnedCurrencies = new Dictionary<string, int>(this.EarnedCurrencies);
        result.SpentCurrencies = new Dictionary<string, int>(this.SpentCurrencies);
        result.Duration = this.Duration;
        return result;
    }
}



//Класс для хранения сохранений конкретной книги
[Serializable]
public class BookLoadData
{
    public string ID;
    public List<StorySnapshot> Snapshots;
    public Dictionary<int, StorySnapshot> SnapshotsByChapters;
    public bool Finished;
    public string PlayerName;
    public int PlayerHairChoice;
    public int PlayerClothesChoice;
    public bool WasCurrentChapterPaid;
    public bool NeedToInitializeNewChapter;

    public string BinVersion;
    public Dictionary<int, string> DownloadedChaptersVersion;
    public AJGridAssetJSON AssetsGrid;

    public BookLoadData(string _id)
    {
        ID = _id;
        Snapshots = new List<StorySnapshot>();
        SnapshotsByChapters = new Dictionary<int, StorySnapshot>();
    }
    public bool isBookWasDownloaded()
    {
        // A book counts as downloaded once any non-empty bin version has been stored.
        bool _res = !String.IsNullOrEmpty(BinVersion);
        Debug.Log("isBookWasDownloaded " + _res);
        return _res;
    }

    public void InitFirstDownload(string _bin_version)
    {
        BinVersion = _bin_version;
        Debug.Log("InitFirstDownload " +_bin_version);
        // Resets the chapter version map, so every chapter reads as not yet downloaded.
        DownloadedChaptersVersion = new Dictionary<int, string>();
    }
    public void UpdateBinVersion(string _bin_version)
    {
        BinVersion = _bin_version;
    }

    public void SetAssetsGrid()
    {
        AssetsGrid = new AJGridAssetJSON();
    }

    public string GetBinVersion()
    {
        return BinVersion;
    }

    public string GetChapterVersion(int _chapter_n)
    {
        if (DownloadedChaptersVersion.ContainsKey(_chapter_n))
        {
            return DownloadedChaptersVersion[_chapter_n];
        }
        // An empty string means no version is recorded for that chapter.
        return string.Empty;
    }
    public void SetChapterVersion(int _chapter_n, string _version)
    {
        if (DownloadedChaptersVersion.ContainsKey(_chapter_n))
        {
            DownloadedChaptersVersion[_chapter_n] = _version;
        }
        else
        {
            DownloadedChaptersVersion.Add(_chapter_n, _version);
        }
    }
    public void UpdateChapterVersionWithGrid(int _chapter_n, string _version, AJGridAssetChapterJSON _chapter_info)
    {
        if (DownloadedChaptersVersion.ContainsKey(_chapter_n))
        {
            DownloadedChaptersVersion[_chapter_n] = _version;
        }
        else
        {
            DownloadedChaptersVersion.Add(_chapter_n, _version);
        }
        UpdateGridInfo(_chapter_n, _chapter_info);
    }

    public void UpdateGridInfo(int _chapter_n, AJGridAssetChapterJSON _chapter_info)
    {
        // Pads the list with the same chapter object until it reaches the chapter number, then
        // sets the 1-based slot; from a count of 1, chapter 3 adds two entries and then sets index
        // 2.
        while (AssetsGrid.Chapters.Count < _chapter_n)
        {
            AssetsGrid.Chapters.Add(_chapter_info);
        }
        AssetsGrid.Chapters[_chapter_n - 1] = _chapter_info;
    }

    public AJGridAssetJSON GetAssetGrid()
    {
        return AssetsGrid;
    }

    public bool isChapterGridsEqual(int _chapter_n, AJGridAssetChapterJSON _new_grid)
    {
        // Compares lists regardless of order: the counts must match and every old ID must appear
        // in the new list.
        AJGridAssetChapterJSON old_grid = AssetsGrid.Chapters[_chapter_n - 1];
        if (old_grid.CharactersIDs.Count == _new_grid.CharactersIDs.Count)
        {
            for (int i = 0; i < old_grid.CharactersIDs.Count; i++)
            {
                if (old_grid.CharactersIDs.FindIndex(_c => _c == _new_grid.CharactersIDs[i]) == -1)
                {
                    return false;
                }
            }
        }
        else
        {
            return false;
        }
        if (old_grid.LocationsIDs.Count == _new_grid.LocationsIDs.Count)
        {
            for (int i = 0; i < old_grid.LocationsIDs.Count; i++)
            {
                if (old_grid.LocationsIDs.FindIndex(_c => _c == _new_grid.LocationsIDs[i]) == -1)
                {
                    return false;
                }
            }
        }
        else
        {
            return false;
        }
        return true;
    }

    public StorySnapshot GetSnapshot(ESnapshotType _type)
    {
        int ind = Snapshots.FindIndex(_s => _s.Type == _type);
        if (ind != -1)
        {
            return Snapshots[ind];
        }
        return null;
    }

    public void SetSnapshot(ESnapshotType _type, StorySnapshot _data)
    {
        // Holds one snapshot per type, replacing an existing one or appending a new one.
        int ind = Snapshots.FindIndex(_s => _s.Type == _type);
        if (ind != -1)
        {
            Snapshots[ind] = _data;
        }
        else
        {
            Snapshots.Add(_data);
        }
    }
    public bool IsChapterSnapshotExist(int _chapter_ind)
    {
        // Created on demand because saved data may arrive without this dictionary.
        if (SnapshotsByChapters == null)
        {
            SnapshotsByChapters = new Dictionary<int, StorySnapshot>();
        }
        return SnapshotsByChapters.ContainsKey(_chapter_ind);
    }
    public void SaveChapterSnapshot(int _chapter_ind, StorySnapshot _data)
    {
        if (SnapshotsByChapters == null)
        {
            SnapshotsByChapters = new Dictionary<int, StorySnapshot>();
        }
        if (SnapshotsByChapters.ContainsKey(_chapter_ind))
        {
            SnapshotsByChapters[_chapter_ind] = _data;
        }
        else
        {
            SnapshotsByChapters.Add(_chapter_ind, _data);
        }
    }
    public void SetChapterSnapshotAsLast(int _chapter_ind)
    {
        // Throws if no snapshot exists for that chapter; IsChapterSnapshotExist checks first. The
        // stored object is shared, not copied.
        SetSnapshot(ESnapshotType.LastDialogPhrase, SnapshotsByChapters[_chapter_ind]);
    }
}

//Класс для хранения снимака состояния чтения книги
[Serializable]
public class StorySnapshot
{
    public ESnapshotType Type;
    public Dictionary<string, int> GlobalVariables;
    public string EntryObjectID;
    /// <summary>
    /// Restores position along with the sub-chapter, overridden main, music and location fields.
    /// </summary>
    public int CurrentChapterIndex;
    public string CurrentSubchapterID;
    public string CurrentOverridedMainID;
    public EMusicType CurrentMusic;
    public string CurrentLocationAID;
}


//Класс для хранения депозита ресурсов юзера
public class SafeCurrenciesData
{
    public ObscuredInt Keys;
    public ObscuredInt Diamonds;
}
