/*
 * Boots the game and holds the shared components that other scripts reach through the static
 * instance. Awake only creates the save. Start initialises sound, shop and books, then loads the
 * catalogue, retrying through an error window until the server answers; A/B groups, the menu and
 * the gender question follow. After a chapter, the rate trigger records in AskedAfterThisChapter
 * whether a push or rate window was opened, and the social trigger reads it, so these windows are
 * not stacked.
 */
using System;
using System.Collections;
using UnityEngine;

// Точка входа: загружает сохранение, тексты, звук, каталог с сервера и строит главный экран; спрашивает про оценку, соцсети, пуши, пол
public class GameController : MonoBehaviour
{
    public enum AskAboutPushTypeE
    {
        RestoringDiamonds,
        NewBooks
    }

    /// <summary>
    /// Null until this Awake runs, which Unity does before any Start.
    /// </summary>
    public static GameController instance = null;

    public const int BuildNumber            = 10;
    public const bool BuildForTesters       = false;
    private const int RATE_AFTER_CHAPTERS   = 3;
    private const int RATE_MAX_CANCELS      = 3;
    private const int SOCIAL_AFTER_CHAPTERS = 4;

    public MenuUIController MenuUI;
    public BookController BookC;
    public ServerManager ServerM;
    public SoundController SoundC;
    public LocalizController LocalizC;
    public AdController AdControl;
    public ExternalController ExternalC;
    public NotificationController NotificationC;
    public AnalyticsC Analytics;
    public TimersController Timers;
    public KeysController KeysC;
    public AIReader Reader;
    public Purchaser Store;

    public SaveLoadSystem DataC;
    /// <summary>
    /// PushAskIsOpened is true while the push question is open; AskedAfterThisChapter is recomputed
    /// by each rate trigger.
    /// </summary>
    private bool AskedAfterThisChapter, PushAskIsOpened;

    // в Awake - только то, что может понадобиться чужим Start; сам запуск - в Start, когда все Awake уже прошли
    void Awake()
    {
        instance    = this;
        DataC       = new SaveLoadSystem();
    }

    void Start()
    {
        SoundC.Init();
        SoundC.UpdateSoundStatesFromSettings(DataC.Data.Settings.SoundIsEnable);
        ShopInfo.Init();
        BookC.Init();

        LoadCatalogue();
    }

    public static RuntimePlatform GetPlatform()
    {
        return Application.platform;
    }

    public bool IsDBGModeActive()
    {
        // With BuildForTesters false this is false whatever the saved tester setting.
        return BuildForTesters && DataC.Data.Settings.TesterModeDBGState;
    }

    // заставка, stories.json и обложки; без связи - окно "нет соединения" с повтором
    private void LoadCatalogue()
    {
        MenuUI.GameLoadingUI.Open();
        // On failure the error window's callback calls this method again, so loading repeats until
        // the catalogue arrives.
        ServerM.GetIndexBooksData(MenuUI.GameLoadingUI, CatalogueLoaded, (string _error) =>
        {
            Debug.LogWarning("catalogue is not loaded: " + _error);
            MenuUI.ShowInternetErrorWindow(_ok => LoadCatalogue());
        });
    }

    private void CatalogueLoaded(ServerGenreData[] _genres)
    {
        AB_Controller.Init(ServerM.JSONData.ABTests);
        // Empty means groups were never assigned: they are generated once and saved, so later
        // launches reuse them.
        if (DataC.Data.ABTestsData.Count == 0)
        {
            // игрок, читавший истории до появления A/B тестов, в тесты не попадает
            DataC.Data.ABTestsData = AB_Controller.GenerateABUserDataOnFirstLaunch(DataC.Data.Stats.TotalChaptersCount > 0);
            DataC.Save();
        }
        AB_Controller.LoadUserData(DataC.Data.ABTestsData);

        MenuUI.Init();
        MenuUI.FillGenresList(_genres);
        MenuUI.GameLoadingUI.Close();

        if (!DataC.Data.Stats.PlayerHasChosenGender)
        {
            MenuUI.OpenAskGenderWindow(DataC.Data.RecentBooks.Count > 0);
        }
    }

    // кнопки окна выбора пола
    public void AskGenderAnswerHandler(bool _male)
    {
        global::SoundC.Play(GameSoundE.M_DefaultClick);
        UserStats _stats                = DataC.Data.Stats;
        DevToDev.Analytics.ActiveUser.SetUserData("Gender", _male ? "male" : "female");
        // The event goes out once per save; the user property is set on every answer.
        if (!_stats.AskGenderEventWasSent)
        {
            DevToDev.Analytics.CustomEvent("AskGender", new System.Collections.Generic.Dictionary<string, object> { { "gender", _male ? "male" : "female" } });
            _stats.AskGenderEventWasSent = true;
        }
        _stats.PlayerHasChosenGender    = true;
        DataC.Save();
        MenuUI.CloseAskGenderWindow();
    }

    public void UpdateJSONInfo()
    {
        // No progress UI is used; on failure the genre list is left as it is and the error is only
        // logged.
        ServerM.GetIndexBooksData(null, MenuUI.FillGenresList, (string _error) => Debug.LogWarning("stories.json is not updated: " + _error));
    }

    public IEnumerator DelaySmth(Action _action, float _seconds)
    {
        yield return new WaitForSeconds(_seconds);
        _action();
    }

    public void ActionThroughCheckingInternet(Action _action, bool _show_loading)
    {
        // The action runs only if the server time request succeeds.
        ExternalC.LightCheckInternetWrapper(_action, () =>
        {
            MenuUI.OpenInformationWindow(Localiz.Native("Для выполнения этого действия требуется интернет-соединение. Если оно активно - пожалуйста, подождите немного или перезапустите игру."));
        }, _show_loading);
    }

    // после главы: пуши после 2-й главы (A/B), иначе просьба оценить игру
    public void AskAboutRateTrigger()
    {
        UserStats _stats = DataC.Data.Stats;
        // After2Chapter group: asked when exactly two chapters were read in total.
        if (AB_Controller.GetABNotifyWindowLocation() == AB_NotifWindowLocationValues.After2Chapter && _stats.TotalChaptersCount == 2)
        {
            AskAboutPush(Localiz.Native("Сообщать Вам о выходе новых эпизодов?"));
        }
        // An open push window, new or earlier, skips the rate window for this chapter.
        AskedAfterThisChapter = PushAskIsOpened;
        // Example: counter 2 returns; counter 3, with the other checks passing, opens the window
        // and resets the counter to 0.
        if (AskedAfterThisChapter || GetPlatform() != RuntimePlatform.Android || _stats.PlayerConfirmedRate || _stats.RateWindowCancelCount >= RATE_MAX_CANCELS || _stats.ChaptersFromAskRate < RATE_AFTER_CHAPTERS)
        {
            return;
        }
        AskedAfterThisChapter       = true;
        _stats.ChaptersFromAskRate  = 0;
        DataC.Save();
        MenuUI.OpenRateAndroidWindow();
    }

    public void AndroidRateResult(bool _rated)
    {
        // The third cancel reaches RATE_MAX_CANCELS and ends further asks.
        if (_rated)
        {
            DataC.Data.Stats.PlayerConfirmedRate = true;
        }
        else
        {
            DataC.Data.Stats.RateWindowCancelCount++;
        }
        DataC.Save();
    }

    // одно окно после главы: соцсети, только если не спросили про оценку или пуши
    public void AskAboutSocialTrigger()
    {
        UserStats _stats = DataC.Data.Stats;
        // Only the rate trigger updates AskedAfterThisChapter, so it must run first for the
        // chapter or a stale value is read.
        if (_stats.PlayerWasShownSocial || _stats.ChaptersFromAskSocial < SOCIAL_AFTER_CHAPTERS || AskedAfterThisChapter)
        {
            return;
        }
        _stats.PlayerWasShownSocial = true;
        DataC.Save();
        MenuUI.ShowSocialNetworksWindow();
    }

    public void AskAboutPushTrigger(AskAboutPushTypeE _type)
    {
        // Only the AfterEvents group is asked here; After2Chapter is asked from the rate trigger.
        if (AB_Controller.GetABNotifyWindowLocation() == AB_NotifWindowLocationValues.AfterEvents)
        {
            AskAboutPush(Localiz.Native(_type == AskAboutPushTypeE.RestoringDiamonds ? "Сообщить Вам, когда бесплатные алмазы снова будут доступны?" : "Сообщать Вам о выходе новых историй?"));
        }
    }

    private void AskAboutPush(string _text)
    {
        // Nothing is asked after consent or while a push window is open, so push asks never stack.
        if (DataC.Data.Stats.PlayerConfirmedPush || PushAskIsOpened)
        {
            return;
        }
        PushAskIsOpened = true;
        MenuUI.OpenAskWindow(_text, (bool _yes) =>
        {
            PushAskIsOpened = false;
            if (_yes)
            {
                // Rescheduling right after consent lets running key or diamond timers get their
                // reminders.
                DataC.Data.Stats.PlayerConfirmedPush = true;
                DataC.Save();
                NotificationC.UpdateAllNotifications();
            }
        }, new string[] { Localiz.Native("Да"), Localiz.Native("Не сейчас") });
    }
}
