/*
 * Declares the data parsed from the server's stories catalogue: serializable classes that mirror
 * the JSON (books with a public and an optional VIP profile, genres, per-platform A/B test
 * settings, flags and an in-app validation reply), plus client-side classes built from them.
 * AvailableBookProfile takes one book's profiles and answers two questions for either a VIP or a
 * free reader: how many chapters are open, and when the next weekly chapter is released. It
 * computes that date in UTC from the profile's day and hour and returns it in local time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Содержимое release/stories.json и данные книг каталога

public enum BundleTypeE
{
    BaseResources,
    Preview,
    Bin,
    Chapter
}

[Serializable]
public class ServerIAPValidationResult
{
    public int result;
    public string bid;
    public string product_id;
    public string error;
}

[Serializable]
public class ServerStoriesJSONData
{
    public ServerBookData[] Books;
    public ServerGenreData[] Genres;
    public List<ServerABTestData> ABTests;
    public bool IAPValidationMode;
    public bool AB_HideExitButtonBetween1And2Chapters;
}

[Serializable]
public class ServerGenreData
{
    public string ID;
    public List<string> Books;
}

[Serializable]
public class BookVersionInfo
{
    public string BaseResourcesVersion;
    public string PreviewVersion;
    public string BinVersion;
}

// OpenChapters - сколько глав открыто; ReleaseDay (0 = воскресенье, -1 = нет) и ReleaseHour (UTC) - еженедельный выход следующей главы
[Serializable]
public class ServerBookProfile
{
    public BookVersionInfo Versions;
    public int OpenChapters;
    public int ReleaseDay = -1;
    public int ReleaseHour;
}

[Serializable]
public class ServerBookProfiles
{
    public ServerBookProfile Public;
    public ServerBookProfile VIP;
}

[Serializable]
public class ServerBookData
{
    public string UniqueID;
    public ServerBookProfiles Profiles;
    public int[] UpdatesWeekly;
    public bool New;
    public int MinClientVersion;
    public int DiamondsForUnlock;
}

public class AvailableBookInfo
{
    public BookVersionInfo Versions;
    public string UID;
    public BookPreviewInfo PreviewInfo;
    public int UpdateWeeklyDay;
    public bool New;
    public bool IsReadyForThisClientVersion;
    public int DiamondsForUnlock;
    public bool UnlockingForDiamonds;
    public AvailableBookProfile Profile;
}

public class AvailableBookProfile
{
    private ServerBookProfile Free, VIP;

    public AvailableBookProfile(ServerBookData _book)
    {
        // Profiles must be present or this line throws; if Public is null, the later lookups throw
        // instead.
        Free    = _book.Profiles.Public;
        // A book without a VIP profile gives VIP readers the public chapter count and release
        // schedule.
        VIP     = _book.Profiles.VIP ?? _book.Profiles.Public;
    }

    public int GetAvailableChaptersCount(bool _vip)
    {
        // Only the selected profile's OpenChapters is read; versions and the schedule are not
        // consulted here.
        return (_vip ? VIP : Free).OpenChapters;
    }

    // ближайший еженедельный выход главы после текущего момента, в местном времени
    public DateTime GetNextUpdateDate(bool _vip)
    {
        ServerBookProfile _p    = _vip ? VIP : Free;
        if (_p.ReleaseDay < 0)
        {
            // MaxValue means no scheduled release and is returned as is, without conversion to
            // local time.
            return DateTime.MaxValue;
        }
        DateTime _now           = DateTime.UtcNow;
        // The +7 keeps the day offset non-negative before the modulo. Example: on Wednesday (3) at
        // 10:00 UTC, with ReleaseDay 0 and ReleaseHour 18, the offset is (0 - 3 + 7) % 7 = 4,
        // which gives Sunday 18:00 UTC.
        DateTime _date          = _now.Date.AddHours(_p.ReleaseHour).AddDays((_p.ReleaseDay - (int)_now.DayOfWeek + 7) % 7);
        // When the release falls today but its hour has passed, the offset is 0 and the date lies
        // in the past, so it moves a week ahead. Example: Sunday at 20:00 with hour 18 gives the
        // next Sunday at 18:00.
        if (_date <= _now)
        {
            _date               = _date.AddDays(7);
        }
        // SpecifyKind marks the value as UTC so that ToLocalTime shifts it by the device's time
        // zone.
        return DateTime.SpecifyKind(_date, DateTimeKind.Utc).ToLocalTime();
    }
}

public class BookPreviewInfo
{
    public Sprite Cover;

    public Sprite GetPreviewCover()
    {
        return Cover;
    }
}

public enum ABTestsIDE
{
    RecoveringKeysDuration,
    NotifWindowLocation
}

public enum ABTestsState
{
    Disabled,
    Enabled,
    Constant
}

// где спрашивать про пуши: после 2-й главы или по событиям (восстановление алмазов, конец книги)
public enum AB_NotifWindowLocationValues
{
    After2Chapter,
    AfterEvents
}

// ключи восстанавливаются за 4, 3 или 2 часа
public enum AB_RecoveringKeysDurationValues
{
    Hours4,
    Hours3,
    Hours2
}

[Serializable]
public class ServerABTestPlatformData
{
    public ABTestsState State;
    public int ConstantValue;
}

[Serializable]
public class ServerABTestPlatforms
{
    public ServerABTestPlatformData Android;
    public ServerABTestPlatformData iOS;
}

[Serializable]
public class ServerABTestData
{
    public string ID;
    public ServerABTestPlatforms Platforms;
}
