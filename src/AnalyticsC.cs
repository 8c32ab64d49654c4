/*
 * Builds parameter dictionaries and sends them as custom analytics events, most carrying book and
 * chapter keys from Chapter. It also keeps some state between calls. Two flags mark an experiment
 * that is waiting for the player's next action; each is set by one method and cleared by another.
 * A pending premium-choice event is filled when the choice is shown and sent only when
 * FinishPremiumChoice is called.
 */
using System.Collections.Generic;
using UnityEngine;

public enum EPlayerLeftBookType
{
    PlayerChangedStoryInTheMOC
}

// Аналитика (DevToDev): главы, туториал, эксперименты MCS и ZT, премиум-выборы, магазин, покупки и их проверка
public class AnalyticsC : MonoBehaviour
{
    public static AnalyticsC Instance = null;

    //MCS: игрок нажал "продолжить" в конце главы - ждём, войдёт ли он в следующую
    public bool MCS_WaitForPlayerEnterChapter { get; private set; }
    //ZT: глава начата без единого ключа в запасе - ждём, станет ли игрок её читать
    public bool ZT_WaitForPlayerContinueChapterState { get; private set; }

    private Dictionary<string, object> PremiumChoice;

    void Awake()
    {
        Instance = this;
    }

    private static void Send(string _name, Dictionary<string, object> _params = null)
    {
        DevToDev.Analytics.CustomEvent(_name, _params);
    }

    private static Dictionary<string, object> Chapter(string _book_id, object _chapter)
    {
        return new Dictionary<string, object> { { "book", _book_id }, { "chapter", _chapter } };
    }

    public void StartChapterPassing(ChapterAnalyticsData _data)
    {
        // True only when the player has zero keys as the chapter starts; finishing the chapter or
        // SendZeroTicketsPlayerContinueChapter clears it.
        ZT_WaitForPlayerContinueChapterState    = (int)GameController.instance.DataC.Keys == 0;
        Send("ChapterStarted", Chapter(_data.UniqueID, _data.Identifier));
    }

    public void FinishChapterPassing(ChapterAnalyticsData _data, bool _completed)
    {
        Dictionary<string, object> _params      = Chapter(_data.UniqueID, _data.Identifier);
        // A spent entry keyed K becomes parameter "spent_K" and an earned one "earned_K", so the
        // same key in both lists gives two separate parameters.
        foreach (KeyValuePair<string, int> _res in _data.GetSpentResources())
        {
            _params["spent_" + _res.Key]        = _res.Value;
        }
        foreach (KeyValuePair<string, int> _res in _data.GetEarnedResources())
        {
            _params["earned_" + _res.Key]       = _res.Value;
        }
        ZT_WaitForPlayerContinueChapterState    = false;
        Send(_completed ? "ChapterFinished" : "ChapterLeft", _params);
    }

    public void SendLeftBookEvent(EPlayerLeftBookType _type, UserStats _stats, string _book_id)
    {
        // Book and chapter come from the stats of the story being left; the newly opened book goes
        // under new_book.
        Dictionary<string, object> _params      = Chapter(_stats.LastOpenedStoryID, _stats.LastOpenedChapterN);
        _params["type"]                         = _type.ToString();
        _params["phrase"]                       = _stats.LastPhraseTechId;
        _params["new_book"]                     = _book_id;
        Send("LeftBook", _params);
    }

    //туториал прерван (открыта другая книга): событие одно, туториал окончен
    public void BreakTutorial()
    {
        SaveLoadSystem _save                    = GameController.instance.DataC;
        // IsTutorialActive holds the tutorial's book id as a string. It is sent first, then
        // cleared to empty and saved, so a later call would send an empty book.
        Send("TutorialBroken", new Dictionary<string, object> { { "book", _save.Data.IsTutorialActive } });
        _save.Data.IsTutorialActive             = string.Empty;
        _save.Save();
    }

    public void SendTutorialStep(int _step)
    {
        Send("TutorialStep", new Dictionary<string, object> { { "step", _step } });
    }

    public void SendMCSPlayerContinuedBook(string _book_id, int _chapter_n)
    {
        // Set here and cleared by SendMCSPlayerEnterChapter, so the flag marks a continue that has
        // not yet led into a chapter.
        MCS_WaitForPlayerEnterChapter           = true;
        Send("MCS_PlayerContinuedBook", Chapter(_book_id, _chapter_n));
    }

    public void SendMCSPlayerEnterChapter(string _book_id, int _chapter_n)
    {
        MCS_WaitForPlayerEnterChapter           = false;
        Send("MCS_PlayerEnterChapter", Chapter(_book_id, _chapter_n));
    }

    public void SendZeroTicketsPlayerContinueChapter()
    {
        UserStats _stats                        = GameController.instance.DataC.Data.Stats;
        ZT_WaitForPlayerContinueChapterState    = false;
        Send("ZT_PlayerContinueChapter", Chapter(_stats.LastOpenedStoryID, _stats.LastOpenedChapterN));
    }

    public void TesterFinishedChapter(string _book_id, int _chapter_n, int _duration_sec, int _total_chapters)
    {
        Dictionary<string, object> _params      = Chapter(_book_id, _chapter_n);
        _params["duration"]                     = _duration_sec;
        _params["total_chapters"]               = _total_chapters;
        Send("TesterFinishedChapter", _params);
    }

    //выбор с премиум-вариантом показан: событие уйдёт, когда игрок выберет (0 - обычный, 1 - за премиум, 2 - купил и выбрал)
    public void RegisterPremiumChoiceAnalyze(string _book_id, string _bin_version, string _root_tech_id, Dictionary<string, int> _currencies)
    {
        // A new registration replaces any pending one without sending it.
        PremiumChoice                           = new Dictionary<string, object> { { "book", _book_id }, { "bin_version", _bin_version } };
        PremiumChoice["choice"]                 = _root_tech_id;
        foreach (KeyValuePair<string, int> _cur in _currencies)
        {
            // Currency amounts are added as top-level parameters named by the currency key.
            PremiumChoice[_cur.Key]             = _cur.Value;
        }
    }

    public bool IsWaitingForFinishPremiumChoice()
    {
        return PremiumChoice != null;
    }

    public void FinishPremiumChoice(int _type)
    {
        // Must follow RegisterPremiumChoiceAnalyze, because otherwise PremiumChoice is null and
        // this line throws NullReferenceException. It is nulled after sending, so each
        // registration is sent once.
        PremiumChoice["type"]                   = _type;
        Send("PremiumChoice", PremiumChoice);
        PremiumChoice                           = null;
    }

    public void SendOpenShopPanelEvent(OpenShopUserStats _s)
    {
        Send("ShopOpened", new Dictionary<string, object> { { "from_menu", _s.OpenedFromMenu }, { "book", _s.LastOpenedStory }, { "chapter", _s.LastOpenedChapter },
            { "phrase", _s.LastPhraseTechID }, { "total_chapters", _s.TotalChaptersCount }, { "total_openings", _s.TotalShopOpenings }, { "diamonds", _s.DiamondsCount }, { "keys", _s.KeysCount } });
    }

    public void SendClosedShopEvent(WhatUserDidInTheShop _u)
    {
        // Null item names are sent as empty strings, and Duration is rounded to the nearest
        // integer.
        Send("ShopClosed", new Dictionary<string, object> { { "bought", _u.PlayerBuyedItem ?? string.Empty }, { "tried_to_buy", _u.PlayerTriedToBuyItem ?? string.Empty },
            { "scrolled", _u.PlayerScrolled }, { "duration", Mathf.RoundToInt(_u.Duration) }, { "opened_vip", _u.PlayerOpenedVipPanel }, { "watched_video", _u.PlayerWatchedVideoAd } });
    }

    public void SendIAPInfoEvent(string _type, int _game_id, bool _unity_valid, bool _tr_id_digits_only, string _tr_id)
    {
        // The item parameter joins type and id, so type "X" with id 3 gives "X3".
        Send("IAPInfo", new Dictionary<string, object> { { "item", _type + _game_id }, { "unity_valid", _unity_valid }, { "tr_id_digits_only", _tr_id_digits_only }, { "tr_id", _tr_id } });
    }

    public void SendIAPValidationInfoEvent(string _type, int _game_id, bool _unity_valid, string _dtd_status, bool _tr_id_digits_only, string _tr_id, int _result, string _error)
    {
        Send("IAPValidation", new Dictionary<string, object> { { "item", _type + _game_id }, { "unity_valid", _unity_valid }, { "dtd_status", _dtd_status },
            { "tr_id_digits_only", _tr_id_digits_only }, { "tr_id", _tr_id }, { "result", _result }, { "error", _error ?? string.Empty } });
    }

    public void SendIAPData(RevenueData _data)
    {
        // Revenue goes through the SDK's real-payment call rather than a custom event, with the
        // price narrowed to float.
        DevToDev.Analytics.RealPayment(_data.TransactionID, (float)_data.Price, _data.ProductID, _data.Currency);
    }

    public void SendFakeIAPEvent(string _error)
    {
        Send("FakeIAP", new Dictionary<string, object> { { "error", _error ?? string.Empty } });
    }

    //подписка оформлена (для атрибуции установок)
    public void SendAppsFlyerVIPSubscriptionInfo()
    {
        // Reports the market id of the first item in the VIP shop section.
        Send("VIPSubscription", new Dictionary<string, object> { { "product", ShopInfo.GetPurchaserComp().GetItemData(EShopSection.VIP, 0).MarketID } });
    }
}
