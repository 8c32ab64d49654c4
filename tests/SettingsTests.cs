/*
 * Boots the game through GameFixture, drives the menu by calling handlers directly or by sending
 * keys, taps and mouse positions through EngineHost, then advances frames or seconds before
 * checking on-screen state. Persistence is checked by reading a fresh SaveLoadSystem rather than
 * the live GameController.instance.DataC, and several tests boot twice on one data folder, so the
 * second boot has to load what the first one saved. Shared helpers read window texts, switcher
 * states and the AudioSource components on the controller's object, which are indexed by their
 * order there. Every test ends with GameFixture.NoErrors, so any logged engine error fails it.
 */
using Billing;
using DevToDev;
using UnityEngine;
using Xunit;

// Settings and menu: the settings screen and the testers' handlers, the back button, prompts after chapters, click sounds, the carousel, menu windows
public class SettingsTests
{
    static GameController GC => GameController.instance;
    static MenuUIController UI => GC.MenuUI;
    static string AskText => UI.AskWindowRoot.ChildTxt("Text").text;
    static string InfoText => UI.InformationWindowRoot.ChildTxt("Text").text;
    static AudioSource[] Audio => GC.gameObject.GetComponents<AudioSource>(); // menu sounds, location idle, book music
    /// <summary>
    /// A switcher counts as on only when OnState is active and OffState is not; a state with both
    /// or neither active reads as off.
    /// </summary>
    static bool On(Transform _switcher) => _switcher.Find("OnState").gameObject.activeSelf && !_switcher.Find("OffState").gameObject.activeSelf;
    static string Button(string _name) => UI.AskWindowRoot.Find(_name).ChildTxt("Text").text;
    /// <summary>
    /// A new SaveLoadSystem is built on each access, so the tests see what was stored rather than
    /// the in-memory stats object.
    /// </summary>
    static UserStats SavedStats => new SaveLoadSystem().Data.Stats;
    /// <summary>
    /// Null children are dropped, so callers can enumerate safely when some entries are missing.
    /// </summary>
    static IEnumerable<Transform> Children(Transform _p) => Enumerable.Range(0, _p.childCount).Select(_p.GetChild).Where(_t => _t != null);

    static void Escape()
    {
        // The handler reacts to the key being released; two frames give the menu time to close or
        // open its window before the test checks.
        EngineHost.KeyUp(KeyCode.Escape);
        EngineHost.RunFrames(2);
    }

    // the ask window's text, then cleared: shows whether it opened again
    static string Asked()
    {
        string _text = AskText;
        // Clearing the text means a later call returns "" unless the ask window was opened again
        // in between.
        UI.AskWindowRoot.ChildTxt("Text").text = "";
        return _text;
    }

    [Fact]
    public void SettingsAreShownSavedAndAppliedAndTheTestersHandlersWork()
    {
        GameFixture.Boot();
        // Sound on and music off make the two switchers show different states, so a swapped
        // switcher would fail the check.
        GC.DataC.UpdateSettings(new SettingsData { SoundIsEnable = true, MusicIsEnable = false });
        SettingsUIScreen _s = UI.SettingsUI;
        UI.OpenSettingsScreen();
        Assert.Equal((true, false), (On(_s.SoundSwithcer), On(_s.MusicSwithcer)));
        Assert.Equal("ID: " + Analytics.UserId, _s.RootGO.transform.ChildTxt("DTD_ID").text);
        // The testers' block stays hidden on this screen; its handlers are called directly below.
        Assert.False(_s.RootGO.transform.Find("TestersBlock").gameObject.activeSelf);

        // closed without Save: the saved ones stay
        _s.SwitchSoundHandler();
        Assert.False(On(_s.SoundSwithcer));
        _s.Close();
        Assert.True(GC.DataC.Data.Settings.SoundIsEnable);
        UI.OpenSettingsScreen();
        Assert.True(On(_s.SoundSwithcer));

        // Both switches flip (sound off, music on), and Save must close the screen and store the
        // pair.
        _s.SwitchSoundHandler();
        _s.SwitchMusicHandler();
        _s.Save();
        Assert.False(_s.isOpened());
        SettingsData _saved = new SaveLoadSystem().Data.Settings;
        Assert.Equal((false, true), (_saved.SoundIsEnable, _saved.MusicIsEnable));
        // Audio[0] carries menu sounds, so sound off in the saved settings shows up as zero
        // volume.
        Assert.Equal(0f, Audio[0].volume);

        // The text checked here is the message shown when purchases are restored on this platform.
        _s.RestorePurchasesHandler();
        Assert.StartsWith("На платформе Android покупки восстанавливаются", InfoText);
        UI.CloseInformationWindowByBigButton();

        // the book: location idle silent, music playing
        GameFixture.OpenSample();
        Assert.True(EngineHost.RunUntil(() => Audio[2].isPlaying && Audio[2].volume == 1f, 300), "no music");
        Assert.Equal(0f, Audio[1].volume);
        // Closing the book returns to the menu before the testers' handlers run.
        GC.BookC.CloseBook(true);

        // the testers' block (hidden)
        foreach (string _n in new[] { "", "2" })
        {
            _s.TesterChapterNInput.text = _n;
            _s.TesterMoveChapter();
            Assert.Equal("Вы ещё не проходили эту главу.", _s.TesterResultLabel.text);
        }
        UI.OpenSettingsScreen();
        // A chapter already played moves the player to it: settings close and the pre-book window
        // opens.
        _s.TesterChapterNInput.text = "1";
        _s.TesterMoveChapter();
        Assert.False(_s.isOpened());
        Assert.True(UI.PreBookUI.isOpened());
        UI.PreBookUI.Close();

        _s.TesterCleanCacheHandler();
        Assert.Equal("Кэш успешно очищен.", InfoText);
        UI.CloseInformationWindowBySmallButton();
        _s.TesterCleanProgressHandler();
        Assert.Equal("Все прохождения историй будут удалены! Продолжить?", AskText);
        // Confirming clears every book's progress in the stored save.
        UI.AskWindowYesHandler();
        Assert.Empty(new SaveLoadSystem().Data.Books);
        Assert.Equal("Прогресс успешно очищен.", InfoText);
        UI.CloseInformationWindowByBigButton();
        // Closing the confirmation by its big button asks the engine to quit.
        Assert.True(EngineHost.QuitRequested);

        // a new game: save wiped, the scene loaded again
        GameController _old = GC;
        // The new-game handler wipes the save and reloads the scene, so GameController.instance
        // becomes a new object; the wait compares against the old one to detect the reload.
        GC.BookC.StartNewGameHandler();
        Assert.True(EngineHost.RunUntil(() => GC != _old && !UI.GameLoadingUI.isOpened(), 900), "the scene was not loaded again");
        // Sound is back on and the gender question unanswered, which shows the earlier settings
        // and stats did not survive.
        Assert.True(GC.DataC.Data.Settings.SoundIsEnable);
        Assert.False(GC.DataC.Data.Stats.PlayerHasChosenGender);
        GameFixture.NoErrors();
    }

    [Fact]
    public void BackButtonClosesWindowsInOrderThenAsksToQuit()
    {
        // ServerUp and Start are used instead of Boot so that Escape can be pressed while the boot
        // loading screen is still up.
        GameFixture.ServerUp();
        GameFixture.Start();
        Escape();
        // Escape during boot must not break loading; the game still finishes within 900 frames.
        Assert.True(EngineHost.RunUntil(() => !UI.GameLoadingUI.isOpened(), 900));
        Escape(); // locked by the gender window
        Assert.Equal("", AskText);
        GC.AskGenderAnswerHandler(true);

        GameFixture.OpenSample(() =>
        {
            UI.EscapeHandler(); // locked by the loading screen, in the frame it is seen open (the chapter may finish loading within Escape()'s frames)
            Assert.True(UI.PreBookUI.isOpened());
        });
        // Neither escape during boot nor during chapter loading may bring up the quit question.
        Assert.Equal("", AskText);

        // Settings, shop and VIP are stacked in that order; each Escape below must close only the
        // top window and leave the one beneath it open.
        UI.OpenSettingsScreen();
        UI.OpenShopScreen(true);
        Assert.True(EngineHost.RunUntil(() => UI.ShopUI.isOpened(), 300));
        UI.VIPUI.Open(EVIPWindowReferer.MainScreen);
        Escape();
        Assert.False(UI.VIPUI.isOpened());
        Assert.True(UI.ShopUI.isOpened());
        Escape();
        Assert.False(UI.ShopUI.isOpened());
        Assert.True(UI.SettingsUI.isOpened());
        Escape();
        Assert.False(UI.SettingsUI.isOpened());
        // With all windows closed the book is still open, and the next Escape leaves the book.
        Assert.True(GC.BookC.IsOpeningRightNow);
        Escape();
        Assert.False(GC.BookC.IsOpeningRightNow);
        // The pre-book window opened over the menu is the last thing Escape closes before the quit
        // question.
        UI.OpenCurrentBook("Sample");
        Escape();
        Assert.False(UI.PreBookUI.isOpened());
        Assert.Equal("", AskText);

        Escape();
        Assert.Equal("Вы действительно хотите выйти из игры?", AskText);
        // A second Escape dismisses the question without quitting; only the Yes handler sets
        // QuitRequested.
        Escape();
        Assert.False(EngineHost.QuitRequested);
        UI.AskWindowYesHandler();
        Assert.True(EngineHost.QuitRequested);
        GameFixture.NoErrors();
    }

    [Fact]
    public void PromptsAfterChaptersAndTheGenderQuestion()
    {
        GameFixture.Boot();
        Assert.StartsWith("Привет!", UI.AskGenderWindow.ChildTxt("Text").text);
        UI.SocialNetworksWindowGO.SetActive(false); // hidden in the scene
        // The count taken here lets the check read only events recorded after this point.
        int _mark = Analytics.Recorded.Count;
        GC.AskGenderAnswerHandler(false);
        Assert.False(UI.AskGenderWindow.gameObject.activeSelf);
        Assert.True(SavedStats.PlayerHasChosenGender && SavedStats.AskGenderEventWasSent);
        // Answering false records exactly one AskGender event, and its gender field must be
        // "female".
        Assert.Equal("female", Analytics.Recorded.Skip(_mark).Single(_c => _c.Name == "AskGender").Data["gender"]);

        // Fixing this AB test to a constant value decides when the push prompt appears, so the
        // counts below do not depend on the player's group.
        ABTestUserData _ab = GC.DataC.Data.ABTestsData.Find(_t => _t.ID == ABTestsIDE.NotifWindowLocation);
        _ab.State = ABTestsState.Constant;
        _ab.Value = (int)AB_NotifWindowLocationValues.AfterEvents;
        // One finished chapter followed by the rate and social triggers, standing in for the end
        // of a chapter.
        Action _chapter = () =>
        {
            GC.BookC.FinishCurrentChapter();
            GC.AskAboutRateTrigger();
            GC.AskAboutSocialTrigger();
        };
        _chapter();
        _chapter();
        // After two chapters neither rate nor social prompts appear.
        Assert.Equal("", Asked());
        // With AfterEvents the push question comes from the diamonds event, not from chapter
        // counts.
        GC.AskAboutPushTrigger(GameController.AskAboutPushTypeE.RestoringDiamonds);
        Assert.Equal("Сообщить Вам, когда бесплатные алмазы снова будут доступны?", Asked());
        Assert.Equal("Не сейчас", Button("CancelButton"));
        UI.AskWindowNoHandler();

        _chapter();
        // The third chapter brings the rate question; declining it adds to the cancel count.
        Assert.Equal("Будем благодарны, если Вы\nоцените нас!", Asked());
        UI.AskWindowNoHandler();
        Assert.False(UI.SocialNetworksWindowGO.activeSelf);
        _chapter();
        // The social window stays hidden on the chapter where rate was asked and appears on the
        // next one.
        Assert.True(UI.SocialNetworksWindowGO.activeSelf);
        UI.HideSocialNetworksWindow();
        Assert.Equal("", Asked());
        UserStats _saved = SavedStats;
        // Expected: one rate refusal, one chapter since the rate ask, social shown, push not
        // confirmed because it was declined.
        Assert.Equal((1, 1, true, false), (_saved.RateWindowCancelCount, _saved.ChaptersFromAskRate, _saved.PlayerWasShownSocial, _saved.PlayerConfirmedPush));

        // push asked after chapter 2; rate 3 chapters after the last ask
        _ab.Value = (int)AB_NotifWindowLocationValues.After2Chapter;
        // Setting the total to 1 makes the next finished chapter the second, which is when
        // After2Chapter asks for push.
        GC.DataC.Data.Stats.TotalChaptersCount = 1;
        _chapter();
        Assert.Equal("Сообщать Вам о выходе новых эпизодов?", Asked());
        UI.AskWindowYesHandler();
        _chapter();
        // The rate ask was counted at 1 after the fourth chapter; the two chapters since bring it
        // to 3, so the question returns.
        Assert.Equal("Будем благодарны, если Вы\nоцените нас!", Asked());
        UI.AskWindowYesHandler();
        Assert.True(SavedStats.PlayerConfirmedPush && SavedStats.PlayerConfirmedRate);

        _ab.Value = (int)AB_NotifWindowLocationValues.AfterEvents;
        // With both push and rate confirmed, four more chapters and the new-books trigger ask
        // nothing.
        for (int i = 0; i < 4; i++)
        {
            _chapter();
        }
        GC.AskAboutPushTrigger(GameController.AskAboutPushTypeE.NewBooks);
        Assert.Equal("", Asked());
        GameFixture.NoErrors();
    }

    static GameObject Pack(int _n)
    {
        // The shop may hold several clones of its list; the last active one is taken as the
        // visible list.
        Transform _list = Children(UI.ShopUI.BackRootTF.parent).Last(_t => _t.name == "BackRootTF(Clone)" && _t.gameObject.activeSelf);
        Transform _grid = _list.Find("GemsGridBackground").GetChild(0);
        // ElementAt throws if the grid has fewer items than asked, which fails the test instead of
        // tapping the wrong pack.
        return Children(_grid).Where(_t => _t.name.StartsWith("ItemPattern")).ElementAt(_n).gameObject;
    }

    [Fact]
    public void ClicksPlayTheirSoundsSilentWithSoundOff()
    {
        string _folder = GameFixture.NewDataFolder();
        GameFixture.Boot(_folder);
        SoundController _sc = GC.SoundC;
        // Each action is paired with the clip it must play on Audio[0]; the first and fifth packs
        // give the light and the heavy item sounds.
        var _clicks = new (Action, GameSoundE)[]
        {
            (UI.OpenSettingsScreen, GameSoundE.M_OpenSettingsClick),
            (UI.SettingsUI.SwitchMusicHandler, GameSoundE.M_DefaultClick),
            (UI.SettingsUI.Close, GameSoundE.M_CloseOrReturnClick),
            (() => UI.OpenCurrentBook("Sample"), GameSoundE.M_OpenPreBookWindowClick),
            (() => { UI.OpenShopScreen(true); Assert.True(EngineHost.RunUntil(() => UI.ShopUI.isOpened(), 300)); EngineHost.RunFrames(2); }, GameSoundE.M_OpenShopClick),
            (() => EngineHost.Tap(Pack(0)), GameSoundE.M_ShopItemClickLow),
            (() => EngineHost.Tap(Pack(4)), GameSoundE.M_ShopItemClickHeavy),
            (UI.CloseInformationWindowBySmallButton, GameSoundE.M_CloseOrReturnClick),
        };
        foreach (var (_click, _clip) in _clicks)
        {
            // Stopping the source first means isPlaying can only be true if the action started a
            // sound.
            Audio[0].Stop();
            _click();
            Assert.True(Audio[0].isPlaying, _clip.ToString());
            // Clips is indexed by the enum value, so the clip must be the same instance, not
            // merely an equal one.
            Assert.Same(_sc.Clips[(int)_clip], Audio[0].clip);
            Assert.Equal(1f, Audio[0].volume);
        }

        // sound off in the save: silent from the next start
        GC.DataC.UpdateSettings(new SettingsData { SoundIsEnable = false, MusicIsEnable = true });
        GameFixture.Boot(_folder);
        UI.OpenSettingsScreen();
        Assert.Same(GC.SoundC.Clips[(int)GameSoundE.M_OpenSettingsClick], Audio[0].clip);
        // The click still selects its clip, but at zero volume.
        Assert.Equal(0f, Audio[0].volume);
        GameFixture.NoErrors();
    }

    [Fact]
    public void CarouselPlatesSlideshowSwipeAndClick()
    {
        string _folder = GameFixture.NewDataFolder();
        GameFixture.Boot(_folder);
        MainDynamicSlider _slider = UI.SliderUI;
        // Plates and dots are active clones of their pattern objects, named "(Clone)" after it,
        // under the same parent.
        Func<Transform, Transform[]> _clones = _p => Children(_p.parent).Where(_t => _t.name == _p.name + "(Clone)" && _t.gameObject.activeSelf).ToArray();
        // the plate index: the white point among the black ones
        Func<int> _index = () => Array.FindIndex(_clones(_slider.BlackPointPatternTF), _t => Mathf.Abs(_t.RTF().anchoredPosition.x - _slider.WhitePointTF.anchoredPosition.x) < 0.01f);
        // The plate shown is the clone whose x equals the pattern's x; Single fails if none or
        // several are there.
        Func<string> _title = () => _clones(_slider.PlatePattern).Single(_t => Mathf.Abs(_t.RTF().anchoredPosition.x - _slider.PlatePattern.anchoredPosition.x) < 0.01f).ChildTxt("OfferTitle").text;
        // Presses at x 540, moves by _dx in four steps over four frames, releases, then waits 0.6
        // s for the slide to settle.
        Action<float> _swipe = _dx =>
        {
            EngineHost.SetMouse(true, new Vector3(540, 300));
            _slider.FingerDown();
            for (int i = 1; i <= 4; i++)
            {
                EngineHost.SetMouse(true, new Vector3(540 + _dx * i / 4, 300));
                EngineHost.RunFrames(1);
            }
            EngineHost.SetMouse(false, new Vector3(540 + _dx, 300));
            _slider.FingerUp();
            EngineHost.RunSeconds(0.6f);
        };

        // Five dots means five plates for a player without VIP.
        Assert.Equal(5, _clones(_slider.BlackPointPatternTF).Length);
        Assert.Equal(LocalizController.instance.GetGeneralDictString("VIPSubsriptionOfferTitle1"), _title());
        // At 2.2 s the first plate is still shown and at 3.2 s the second, so the slideshow
        // advances between those times.
        EngineHost.RunSeconds(2.2f);
        Assert.Equal(0, _index());
        EngineHost.RunSeconds(1f);
        Assert.Equal(1, _index());
        Assert.Equal(LocalizController.instance.GetGeneralDictString("VIPSubsriptionOfferTitle2"), _title());

        // A swipe to the left (−300) moves forward from plate 1 to 2, and a swipe of +300 goes
        // back to 1.
        _swipe(-300);
        Assert.Equal(2, _index());
        _swipe(300);
        Assert.Equal(1, _index());
        _slider.FingerClick();
        Assert.True(UI.VIPUI.isOpened());

        // VIP: 2 plates, no texts, a click opens nothing; the subscription lapsed: 4
        try
        {
            // The next purchase is set to succeed so that BuyHandler gives the player VIP.
            AppStore.PayNextPurchase();
            UI.VIPUI.BuyHandler();
            EngineHost.RunFrames(1);
            Assert.Equal(2, _clones(_slider.BlackPointPatternTF).Length);
            Assert.Equal("", _title());
            // The information window shown after buying is closed, and half a second passes before
            // the click is tried.
            UI.CloseInformationWindowByBigButton();
            EngineHost.RunSeconds(0.5f);
            _slider.FingerClick();
            Assert.False(UI.VIPUI.isOpened());
        }
        finally
        {
            // Subscriptions are lapsed in finally, so later tests start without VIP even if an
            // assertion here fails.
            AppStore.LapseSubscriptions();
        }
        GameFixture.Boot(_folder);
        // After the lapse the next boot shows four plates, not the first five.
        Assert.Equal(4, _clones(UI.SliderUI.BlackPointPatternTF).Length);
        GameFixture.NoErrors();
    }

    [Fact]
    public void MenuWindowsOpenWithTextsAndButtons()
    {
        GameFixture.Boot();
        GC.AskGenderAnswerHandler(true);
        UI.SocialNetworksWindowGO.SetActive(false); // hidden in the scene
        int _closed = 0;
        UI.OpenInformationWindow("Сообщение", "", () => _closed++);
        Assert.Equal("Сообщение", InfoText);
        Assert.Equal(Localiz.G("InformationWindowClose"), UI.InformationWindowRoot.Find("CloseButtonBig").ChildTxt("Text").text);
        UI.CloseInformationWindowByBigButton();
        // The second close comes after the window is already shut; the counter shows the callback
        // ran only once.
        UI.CloseInformationWindowByBigButton();
        Assert.Equal(1, _closed);
        Assert.False(UI.InformationWindowRoot.gameObject.activeSelf);

        var _answers = new List<bool>();
        // The answer callback gets false for No, and the window closes.
        UI.OpenAskWindow("Вопрос?", _answers.Add);
        Assert.Equal(("Вопрос?", "Да", "Нет"), (AskText, Button("ConfirmButton"), Button("CancelButton")));
        UI.AskWindowNoHandler();
        Assert.Equal(new[] { false }, _answers);
        Assert.False(UI.AskWindowRoot.gameObject.activeSelf);

        UI.ShowSocialNetworksWindow();
        Assert.True(UI.SocialNetworksWindowGO.activeSelf);
        var _log = new StringWriter();
        TextWriter _out = Console.Out;
        // OpenURL output is written to the console; standard output is redirected to read it, and
        // restored in finally even if a call throws.
        Console.SetOut(_log);
        try
        {
            UI.OpenVKPage();
            UI.OpenFBPage();
        }
        finally
        {
            Console.SetOut(_out);
        }
        UI.HideSocialNetworksWindow();
        Assert.Contains("OpenURL: https://vk.com/example_page", _log.ToString());
        Assert.Contains("OpenURL: https://www.facebook.com/ExamplePage", _log.ToString());
        // Hiding the window afterwards leaves it inactive.
        Assert.False(UI.SocialNetworksWindowGO.activeSelf);
        GameFixture.NoErrors();
    }
}
