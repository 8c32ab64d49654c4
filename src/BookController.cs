/*
 * Runs one story at a time. It opens a book from saved progress, passes each flow object the
 * player reaches to the UI, and writes snapshots of position and variables back to the save data.
 * OpenBook hands FlowPlayer the callbacks OnFlowPlayerPaused and OnBranchesUpdated. From then on,
 * every FlowPlayer.Play call leads back into OnFlowPlayerPaused, which dispatches on the object
 * type and either plays on or waits for the player through Continue and ChooseChoiceEntryHandler.
 * Chapter index, subchapter, location, music and the main-character override are kept as fields so
 * that PrepareStorySnapshot and LoadSnapshot can round-trip them. While AIReader is active, many
 * branches skip UI steps, timers and book-data writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;


public class BookController : MonoBehaviour
{
    /// <summary>
    /// An empty string means no book has been opened yet or ClearLastBook reset it. OpenBook
    /// compares the incoming id with this value to decide how much to reload.
    /// </summary>
    public string BookID;
    public AJFlowPlayer FlowPlayer;
    public UIController UIC;

    /// <summary>
    /// Filled from BC.GetBookCurrenciesVars only on OpenBook's full-load path.
    /// UpdateCurrenciesValues reads values in this order, and the instruction branch looks up
    /// currency positions in it.
    /// </summary>
    private string[] CurrencyVariables;
    private SaveLoadSystem SaveLoad;
    private LocalizController LocalizC;

    /// <summary>
    /// Branches of the current fragment as last reported by OnBranchesUpdated. Continue sets it to
    /// null once it has turned several branches into a choice.
    /// </summary>
    private List<AJObj> CurrentFragmentBranchesInfo;

    private List<AJObj> LastFragmentBranchesInfoForRegeneratingChoice; //used after purchase
    /// <summary>
    /// Non-null while a choice is on screen. Continue ignores taps during that time, and
    /// OnFlowPlayerPaused clears both the entries and this field when the flow moves on.
    /// </summary>
    public DialogChoice CurrentChoice;

    /// <summary>
    /// A Restart instruction sets NextJumpIsReloadChapter. The next Jump turns it into
    /// AfterJumpToChapterStart, which the following Hub consumes. AfterJumpToCheckpoint is set by a
    /// Jump onto a checkpoint instruction and consumed when that instruction runs.
    /// </summary>
    private bool NextJumpIsReloadChapter, AfterJumpToCheckpoint, AfterJumpToChapterStart;
    /// <summary>
    /// Seconds left on a timed choice. Update counts it down only while it is above zero, so 0
    /// means no countdown is running.
    /// </summary>
    private float RandomChoiceTimer;
    private string PlayerName;

    /// <summary>
    /// Each multiplier is either 0 or 1. Every volume the fades write is multiplied by it, so a
    /// muted channel stays silent even in the middle of a fade.
    /// </summary>
    private float HideSoundVolumeMultiplier;
    private float HideMusicVolumeMultiplier;

    private AudioSource LocationIdleAudioS;
    private AudioSource MusicAudioS;

    private BookLoadData LoadData;

    /// <summary>
    /// When CurrentOverridedMainID is empty, GetMainPersonID falls back to "Main".
    /// CurrentLocationAID is written by ChangeLocationSprite and stored in snapshots.
    /// </summary>
    private string CurrentSubchapterID, CurrentOverridedMainID, CurrentLocationAID;
    private EMusicType CurrentMusic;
    /// <summary>
    /// Zero-based. The chapter number sent to analytics and stats is this value plus one.
    /// </summary>
    private int CurrentChapterIndex;
    private bool IntroMode;

    /// <summary>
    /// Guards EndCurrentChapter so that a second call in the same chapter does not advance the
    /// chapter again. OpenBook resets it.
    /// </summary>
    public bool CurrentChapterHasBeenFinished;

    public BundlesController BC;

    /// <summary>
    /// Stays true after the first OpenBook. SyncCurrenciesValues, ReloadChoiceIfItsActive and
    /// ResaveSnapshotAfterPurchase return early until it is set.
    /// </summary>
    public bool WasOpenedInThisSession;
    /// <summary>
    /// True from OpenBook until CloseBook. Update runs the choice countdown and the chapter
    /// analytics timer only while it is set.
    /// </summary>
    public bool IsOpeningRightNow;
    /// <summary>
    /// Set by a forced CloseBook during a paid chapter. The next OpenBook may report a left-book
    /// event and then clears it.
    /// </summary>
    public bool WasClosedInTheChapterMiddleLastTime;
    /// <summary>
    /// Reset when OpenBook runs in NewChapter mode and incremented for each dialogue fragment. From
    /// the sixth fragment on, an analytics event can fire.
    /// </summary>
    public int DFCountFromChapterStart;

    /// <summary>
    /// Handles of the running fades. A new change stops the old fade first, so two coroutines never
    /// write the same source's volume.
    /// </summary>
    private Coroutine ChangeMusicCoroutine;
    private Coroutine ChangeLocationIdleCoroutine;

    /// <summary>
    /// Both are set at every Hub and when a new chapter is loaded. FirstSubchapterInChapter skips
    /// the divider for the first subchapter. FirstDFInChapter makes the next fragment also save a
    /// per-chapter snapshot.
    /// </summary>
    public bool FirstSubchapterInChapter;
    public bool FirstDFInChapter;

    /// <summary>
    /// Must run once before any other member, because SaveLoad, LocalizC, BC and both AudioSources
    /// are assigned only here. Both sources start looping at full volume, and
    /// UpdateSoundStatesFromSettings scales them later.
    /// </summary>
    public void Init()
    {
        SaveLoad = GameController.instance.DataC;
        UIC.Init(this);

        LocalizC = GameController.instance.LocalizC;

        LocationIdleAudioS = gameObject.AddComponent<AudioSource>();
        MusicAudioS = gameObject.AddComponent<AudioSource>();

        LocationIdleAudioS.volume = 1f;
        MusicAudioS.volume = 1f;

        LocationIdleAudioS.loop = true;
        MusicAudioS.loop = true;

        BC = BundlesController.instance;
    }

    /// <summary>
    /// Reads the LastDialogPhrase snapshot of any book id, not just the open one, and returns a
    /// one-based chapter number; with no snapshot it returns 1. A saved index past 11 is clamped
    /// and written back. For example, index 14 gives 15, which is above 12, so 11 is stored and 12
    /// is returned.
    /// </summary>
    public int GetActualChapterN(string _id)
    {
        BookLoadData _data = SaveLoad.GetBookData(_id);
        StorySnapshot _snapshot = _data.GetSnapshot(ESnapshotType.LastDialogPhrase);

        if (_snapshot != null)
        {
            int _ch_ind = _snapshot.CurrentChapterIndex + 1;
            if (_ch_ind > 12)
            {
                _snapshot.CurrentChapterIndex = 11;
                _data.SetSnapshot(ESnapshotType.LastDialogPhrase, _snapshot);
            }

            return _snapshot.CurrentChapterIndex + 1;
        }

        return 1;
    }

    /// <summary>
    /// Picks one of three opening modes from the previous BookID. The same book with _continue only
    /// resumes audio and shows the UI. The same book without _continue reloads data but keeps the
    /// built UI (NewChapter). Any other book, or the first open, also rebuilds the UI. Both reload
    /// modes reinitialise FlowPlayer and reset the position fields. They then either restore the
    /// last snapshot or enter intro mode for a book that was never started.
    /// </summary>
    public void OpenBook(string _id, bool _continue)
    {
        BCOpeningModeE _mode;

        //if we switched stories
        if (BookID != string.Empty)
        {
            if (BookID == _id)
            {
                //same story
                _mode = _continue ? BCOpeningModeE.Simple : BCOpeningModeE.NewChapter;
            }
            else
            {
                _mode = BCOpeningModeE.FirstLaunchOrAnotherBook;
            }
        }
        else
        {
            _mode = BCOpeningModeE.FirstLaunchOrAnotherBook;
        }

        BookID = _id;
        CurrentChapterHasBeenFinished = false;

        SaveLoad.AddThisBookToRecent(BookID);

        //chapter was closed in the middle by us
        if (WasOpenedInThisSession && WasClosedInTheChapterMiddleLastTime)
        {
            //this var was also null
            if (GameController.instance.DataC.Data.Stats.LastOpenedStoryID != _id)
            {
                // Reported only when the incoming id differs from the last opened story id kept in
                // stats; the flag is cleared either way.
                AnalyticsC.Instance.SendLeftBookEvent(EPlayerLeftBookType.PlayerChangedStoryInTheMOC, GameController.instance.DataC.Data.Stats, _id);
            }

            WasClosedInTheChapterMiddleLastTime = false;
        }

        // A tutorial that is active for a different book is reported as broken when this book
        // opens.
        if (SaveLoad.Data.IsTutorialActive != string.Empty && SaveLoad.Data.IsTutorialActive != BookID)
        {
            AnalyticsC.Instance.BreakTutorial();
        }

        WasOpenedInThisSession = true;
        IsOpeningRightNow = true;

        // Volumes come from the settings before either branch runs, so resumed or restarted audio
        // already respects them.
        UpdateSoundStatesFromSettings(SaveLoad.Data.Settings.SoundIsEnable, SaveLoad.Data.Settings.MusicIsEnable);

        if (_mode == BCOpeningModeE.Simple)
        {
            ContinueSoundsAndMusic();
            UIC.BookUI.Show();
        }
        else
        {
            LoadData = SaveLoad.GetBookData(_id);

            CurrencyVariables = BC.GetBookCurrenciesVars().ToArray();

            // FlowPlayer receives the two callbacks that drive the reading loop, plus the currency
            // values from save data. It must be initialised before LoadChapterObjects and Load
            // below.
            FlowPlayer.Init(_id, this, OnFlowPlayerPaused, OnBranchesUpdated, SaveLoad.GetSafeCurrencies());

            // A chapter still marked active in save data but tied to a different bundle UniqueID
            // is closed in analytics as not passed, so only one chapter record is open at a time.
            if (SaveLoad.Data.IsActiveChapter && SaveLoad.Data.ChapterAnalytics.UniqueID != BundlesController.instance.Meta.UniqueID)
            {
                //we opened new book while current chapter is active
                AnalyticsC.Instance.FinishChapterPassing(SaveLoad.Data.ChapterAnalytics.Copy(), false);
                SaveLoad.Data.IsActiveChapter = false;
                SaveLoad.Data.ChapterAnalytics = null;
            }

            if (_mode == BCOpeningModeE.NewChapter)
            {
                UIC.BookUI.Show();

                DFCountFromChapterStart = 0;

                if (AnalyticsC.Instance.MCS_WaitForPlayerEnterChapter)
                {
                    AnalyticsC.Instance.SendMCSPlayerEnterChapter(BookID, GetCurrentChapterN());
                }
            }
            else
            {
                UIC.BuildUI(BookID);
            }

            //for new load
            CurrentChapterIndex = 0;
            // Reset before restoring, so that without a snapshot the book starts at chapter index
            // 0 with silence and no subchapter or main override.
            CurrentMusic = EMusicType.Silence;
            CurrentSubchapterID = string.Empty;
            CurrentOverridedMainID = string.Empty;

            StorySnapshot _snapshot = LoadData.GetSnapshot(ESnapshotType.LastDialogPhrase);

            // The flag is copied and cleared at once. The local copy decides below whether to jump
            // to a chapter entry instead of the saved position.
            bool _need_to_initialize_new_chapter = LoadData.NeedToInitializeNewChapter;
            if (_need_to_initialize_new_chapter)
            {
                LoadData.NeedToInitializeNewChapter = false;
            }

            // LoadSnapshot restores chapter, location, music and variables before Load, so the
            // first object played already sees the restored state.
            if (_snapshot != null)
            {
                FlowPlayer.LoadChapterObjects();
                LoadSnapshot(_snapshot);
                UpdatePlayerName();

                UIC.BookUI.SetCustmizationChoices(LoadData.PlayerHairChoice, LoadData.PlayerClothesChoice);

                AIReader.Instance.StartReading();

                //load next chapter
                if (_need_to_initialize_new_chapter)
                {
                    // The entry point of the restored CurrentChapterIndex is used here. A snapshot
                    // saved by IncCurrentChapter therefore opens the next chapter from its start.
                    FirstSubchapterInChapter = true;
                    FirstDFInChapter = true;
                    FlowPlayer.Load(BundlesController.instance.GetChapterEntryPoint(CurrentChapterIndex));
                }
                else
                {
                    //load last saved point
                    FlowPlayer.Load(_snapshot.EntryObjectID);
                }
            }
            else
            {
                //intro mode
                FlowPlayer.LoadChapterObjects();

                // With no snapshot, objects are loaded but nothing plays until FinishIntroMode is
                // called.
                IntroMode = true;

                UIC.BookUI.ShowTypeYourNameWindow();
            }

            // Runs for both the restored and the intro paths, and relies on CurrencyVariables
            // assigned above.
            UpdateCurrenciesValues();
            UIC.BookUI.SetCustmizationChoices(LoadData.PlayerHairChoice, LoadData.PlayerClothesChoice);
        }
    }

    public void ClearLastBook()
    {
        BookID = string.Empty;
    }

    public UIBookInfo GetBookUIC()
    {
        return UIC.BookUI;
    }

    public BookLoadData GetBookLoadData()
    {
        return LoadData;
    }

    /// <summary>
    /// Sends analytics for the passed chapter using a copy, then clears the active chapter, bumps
    /// the chapter counters and saves. The tester event reports TotalChaptersCount + 1 because the
    /// counter is only incremented afterwards.
    /// </summary>
    public void FinishCurrentChapter()
    {
        //finish chapter
        if (SaveLoad.Data.ChapterAnalytics != null)
        {
            AnalyticsC.Instance.FinishChapterPassing(SaveLoad.Data.ChapterAnalytics.Copy(), true);
        }

        if (GameController.BuildForTesters && SaveLoad.Data.ChapterAnalytics != null)
        {
            var _c_data = SaveLoad.Data.ChapterAnalytics;
            AnalyticsC.Instance.TesterFinishedChapter(_c_data.UniqueID, GetCurrentChapterN(), Mathf.RoundToInt(_c_data.Duration), SaveLoad.Data.Stats.TotalChaptersCount + 1);
        }

        SaveLoad.Data.IsActiveChapter = false;
        SaveLoad.Data.ChapterAnalytics = null;
        SaveLoad.Data.Stats.TotalChaptersCount++;
        SaveLoad.Data.Stats.ChaptersFromAskRate++;
        SaveLoad.Data.Stats.ChaptersFromAskSocial++;
        SaveLoad.Save();
    }

    public void FinishIntroMode()
    {
        // Load must come before SaveSnapshot, because the snapshot takes its EntryObjectID from
        // the flow player's current object. The result is a LastChapterStart point at chapter 0's
        // entry.
        FlowPlayer.Load(GetEntryPoint());
        SaveSnapshot(ESnapshotType.LastChapterStart);

        AIReader.Instance.StartReading();
    }

    public string GetEntryPoint()
    {
        // Always chapter index 0, so this is the start of the book rather than the current
        // chapter.
        return BundlesController.instance.GetChapterEntryPoint(0);
    }

    /// <summary>
    /// Outside AIReader, the first call marks the chapter finished and advances
    /// CurrentChapterIndex, and later calls return at once. While AIReader is active, the window
    /// shows on every call and the index does not change.
    /// </summary>
    public void EndCurrentChapter()
    {
        if (!AIReader.Instance.isActive())
        {
            if (CurrentChapterHasBeenFinished)
            {
                return;
            }

            CurrentChapterHasBeenFinished = true;
        }

        UIC.BookUI.ShowChapterEndWindow(false, false);

        if (!AIReader.Instance.isActive())
        {
            IncCurrentChapter();
        }
    }

    public void FinishBook()
    {
        LoadData.Finished = true;
    }

    public string GetIntroLocation()
    {
        return BundlesController.instance.GetIntroLocation();
    }

    /// <summary>
    /// Only a forced close of a paid chapter records a mid-chapter exit. Audio is paused rather
    /// than stopped, so OpenBook's Simple mode can resume it.
    /// </summary>
    public void CloseBook(bool _forced = false)
    {
        if (_forced && LoadData.WasCurrentChapterPaid)
        {
            WasClosedInTheChapterMiddleLastTime = true;
        }

        IsOpeningRightNow = false;

        UIC.BookUI.Hide();
        PauseSoundsAndMusic();

        if (_forced)
        {
            GameController.instance.MenuUI.OpenMainScreen(true);
        }
    }

    public void StopSoundsAndMusic()
    {
        MusicAudioS.Stop();
        LocationIdleAudioS.Stop();
    }

    public void PauseSoundsAndMusic()
    {
        MusicAudioS.Pause();
        LocationIdleAudioS.Pause();
    }

    public void ContinueSoundsAndMusic()
    {
        MusicAudioS.UnPause();
        LocationIdleAudioS.UnPause();
    }

    /// <summary>
    /// Each channel is either full or silent. The multipliers are kept so that running fades use
    /// the same scale.
    /// </summary>
    public void UpdateSoundStatesFromSettings(bool _sounds_enabled, bool _music_enabled)
    {
        HideMusicVolumeMultiplier = _music_enabled ? 1f : 0f;
        HideSoundVolumeMultiplier = _sounds_enabled ? 1f : 0f;

        MusicAudioS.volume = HideMusicVolumeMultiplier;
        LocationIdleAudioS.volume = HideSoundVolumeMultiplier;
    }

    /// <summary>
    /// Returns early if Init has not created the sources yet. A channel is audible only when
    /// _audio_state is true and its setting is on. For example, _audio_state true with music
    /// disabled still gives music volume 0.
    /// </summary>
    public void SwitchSoundsStateBecauseOfAd(bool _audio_state)
    {
        if (MusicAudioS == null || LocationIdleAudioS == null) return;

        SettingsData _settings_data = GameController.instance.DataC.Data.Settings;

        HideMusicVolumeMultiplier = _audio_state && _settings_data.MusicIsEnable ? 1f : 0f;
        HideSoundVolumeMultiplier = _audio_state && _settings_data.SoundIsEnable ? 1f : 0f;

        MusicAudioS.volume = HideMusicVolumeMultiplier;
        LocationIdleAudioS.volume = HideSoundVolumeMultiplier;
    }

    /// <summary>
    /// Sets both the field used for "pname" substitution and the save data. The save data reaches
    /// storage with the next SetBookData in SaveSnapshot.
    /// </summary>
    public void SavePlayerName(string _name)
    {
        PlayerName = _name;
        LoadData.PlayerName = _name;
    }

    public void SaveCustomizationChoicee(int _hair, int _clothes)
    {
        LoadData.PlayerHairChoice = _hair;
        LoadData.PlayerClothesChoice = _clothes;
    }

    /// <summary>
    /// Fragments whose speaker atlas is "Main" show the player's name. A subchapter's Entity
    /// attachment replaces this id until the next subchapter.
    /// </summary>
    public string GetMainPersonID()
    {
        if (string.IsNullOrEmpty(CurrentOverridedMainID))
        {
            return "Main";
        }

        return CurrentOverridedMainID;
    }

    /// <summary>
    /// Restores state from a snapshot supplied by AIReader and resumes at its entry object. The
    /// location wait is skipped after LoadSnapshot has changed the location.
    /// </summary>
    public void AIReaderLoadSnapshot(StorySnapshot _snapshot)
    {
        LoadSnapshot(_snapshot);
        GetBookUIC().SkipChangeLocationWaitingWithDelay();
        FlowPlayer.Load(_snapshot.EntryObjectID);
    }

    public StorySnapshot GetLastPointSnapshot()
    {
        return LoadData.GetSnapshot(ESnapshotType.LastDialogPhrase);
    }

    /// <summary>
    /// Restores the fields that PrepareStorySnapshot stores and replaces the flow variables with
    /// the snapshot's globals, passing along the currencies from save data. Location and music
    /// changes start fades, so audio settles over the following frames rather than at once.
    /// </summary>
    private void LoadSnapshot(StorySnapshot _snapshot)
    {
        Debug.LogWarning("LoadSnapshot str " + Newtonsoft.Json.JsonConvert.SerializeObject(_snapshot));

        CurrentChapterIndex = _snapshot.CurrentChapterIndex;

        CurrentOverridedMainID = _snapshot.CurrentOverridedMainID;

        CurrentSubchapterID = _snapshot.CurrentSubchapterID;

        ChangeLocationIdle(_snapshot.CurrentLocationAID);

        ChangeLocationSprite(_snapshot.CurrentLocationAID);

        ChangeMusic(_snapshot.CurrentMusic);

        //reset globals
        FlowPlayer.UpdateBookVariables(_snapshot.GlobalVariables, SaveLoad.GetSafeCurrencies());
    }

    /// <summary>
    /// Builds a snapshot from the current fields and the flow player's current object.
    /// </summary>
    private StorySnapshot PrepareStorySnapshot(ESnapshotType _type)
    {
        StorySnapshot _snapshot = new StorySnapshot();

        _snapshot.Type = _type;
        _snapshot.CurrentChapterIndex = CurrentChapterIndex;
        _snapshot.CurrentOverridedMainID = CurrentOverridedMainID;

        _snapshot.CurrentLocationAID = CurrentLocationAID;
        _snapshot.CurrentMusic = CurrentMusic;
        _snapshot.EntryObjectID = FlowPlayer.GetCurrentObjectId();

        //deep copy, we cannot save link
        Dictionary<string, int> _globals = new Dictionary<string, int>();
        Dictionary<string, ObscuredInt> _old_globals = FlowPlayer.GetBookVariables();
        // Each ObscuredInt converts to a plain int as it is added. The stored snapshot therefore
        // holds ordinary values that later flow changes cannot alter.
        foreach (var _entry in _old_globals)
        {
            _globals.Add(_entry.Key, _entry.Value);
        }

        _snapshot.GlobalVariables = _globals;

        return _snapshot;
    }

    /// <summary>
    /// Stores the snapshot under its type and copies the flow player's premium variables into save
    /// data. Element 1 is passed as SetCurrencies' first argument and element 0 as the second. Book
    /// data is written only when AIReader is inactive. A LastDialogPhrase save also clears the flag
    /// saying the player has not started a story.
    /// </summary>
    private void SaveSnapshot(ESnapshotType _type)
    {
        LoadData.SetSnapshot(_type, PrepareStorySnapshot(_type));

        int[] _currencies = FlowPlayer.GetPremiumVars();
        SaveLoad.SetCurrencies(_currencies[1], _currencies[0]);

        if (!AIReader.Instance.isActive())//save data according to level
        {
            SaveLoad.SetBookData(LoadData.ID, LoadData);
        }

        if (_type == ESnapshotType.LastDialogPhrase)
        {
            if (SaveLoad.Data.Stats.PlayerHasntStartedFirstStory)
            {
                SaveLoad.Data.Stats.PlayerHasntStartedFirstStory = false;
            }
        }
    }

    /// <summary>
    /// Called when FirstDFInChapter is set, that is, on the first fragment after a Hub or a
    /// new-chapter load. The snapshot is keyed by the chapter index.
    /// </summary>
    private void SaveChapterSnapshot()
    {
        LoadData.SaveChapterSnapshot(CurrentChapterIndex, PrepareStorySnapshot(ESnapshotType.LastDialogPhrase));

        if (!AIReader.Instance.isActive())//save data according to level
        {
            SaveLoad.SetBookData(LoadData.ID, LoadData);
        }
    }

    /// <summary>
    /// Records the location so the next snapshot stores it; UIC performs the sprite swap itself.
    /// </summary>
    public void ChangeLocationSprite(string _l_aid)
    {
        CurrentLocationAID = _l_aid;
        UIC.ChangleLocation(_l_aid);
    }

    /// <summary>
    /// Fades the ambience out, swaps the clip and fades back in. Volume moves by 4 per second of
    /// frame time, so each half takes about a quarter second. At 60 fps each step changes volume by
    /// about 0.067, reaching 0 after 15 frames. Every step is scaled by HideSoundVolumeMultiplier.
    /// </summary>
    public IEnumerator SwitchLocationIdle(string _l_aid)
    {
        float _start_volume = 1f;
        while (_start_volume > 0)
        {
            _start_volume -= Time.deltaTime * 4f;
            if (_start_volume < 0) _start_volume = 0;

            LocationIdleAudioS.volume = _start_volume * HideSoundVolumeMultiplier;
            yield return new WaitForSeconds(Time.deltaTime);
        }

        LocationIdleAudioS.clip = BundlesController.instance.GetLocationIdle(_l_aid);
        LocationIdleAudioS.Play();

        while (_start_volume < 1f)
        {
            _start_volume += Time.deltaTime * 4f;
            if (_start_volume > 1f) _start_volume = 1f;
            LocationIdleAudioS.volume = _start_volume * HideSoundVolumeMultiplier;
            yield return new WaitForSeconds(Time.deltaTime);
        }

        yield return null;
    }

    /// <summary>
    /// Stores the new music before the fade starts, so a snapshot taken mid-fade already records
    /// it. Any earlier music fade is stopped first.
    /// </summary>
    public void ChangeMusic(EMusicType _music)
    {
        CurrentMusic = _music;

        if (ChangeMusicCoroutine != null) StopCoroutine(ChangeMusicCoroutine);
        ChangeMusicCoroutine = StartCoroutine(SwitchMusic(_music));
    }

    /// <summary>
    /// Starts from the source's current volume, which already includes the multiplier, so muted
    /// music skips straight past the fade-out. Fading to Silence moves at 1 per second instead of
    /// 4, taking about a second from full volume, and then stops the source. Other tracks load a
    /// clip named by the enum in lower case (Battle becomes "battle") and fade in.
    /// </summary>
    public IEnumerator SwitchMusic(EMusicType _music)
    {
        float _volume = MusicAudioS.volume;

        while (_volume > 0)
        {
            _volume -= Time.deltaTime * (_music == EMusicType.Silence ? 1f : 4f);
            if (_volume < 0) _volume = 0;
            MusicAudioS.volume = _volume * HideMusicVolumeMultiplier;
            yield return new WaitForSeconds(Time.deltaTime);
        }

        if (_music == EMusicType.Silence)
        {
            MusicAudioS.Stop();
        }
        else
        {
            MusicAudioS.clip = BundlesController.instance.GetMusicClip(_music.ToString().ToLower());
            MusicAudioS.Play();

            while (_volume < 1)
            {
                _volume += Time.deltaTime * 4f;
                if (_volume > 1) _volume = 1;
                MusicAudioS.volume = _volume * HideMusicVolumeMultiplier;
                yield return new WaitForSeconds(Time.deltaTime);
            }
        }

        yield return null;
    }

    /// <summary>
    /// Uses the same stop-then-start rule as ChangeMusic, so only one ambience fade writes the
    /// volume.
    /// </summary>
    public void ChangeLocationIdle(string _l_aid)
    {
        if (ChangeLocationIdleCoroutine != null) StopCoroutine(ChangeLocationIdleCoroutine);
        ChangeLocationIdleCoroutine = StartCoroutine(SwitchLocationIdle(_l_aid));
    }

    public string GetPlayerName()
    {
        return PlayerName;
    }

    /// <summary>
    /// Needs LoadData from OpenBook. The name is then used for the "pname" substitution in fragment
    /// text.
    /// </summary>
    public void UpdatePlayerName()
    {
        PlayerName = LoadData.PlayerName;
    }

    /// <summary>
    /// Deletes saved progress, force-closes the book and reopens the pre-book screen for the same
    /// id. BookID still holds that id because CloseBook does not clear it.
    /// </summary>
    public void RestartAStory()
    {
        SaveLoad.RemoveBookData(BookID);

        CloseBook(true);

        GameController.instance.MenuUI.PreBookUI.Open(BookID, false);
    }

    /// <summary>
    /// Reads the current value of each entry of CurrencyVariables in order and passes the values to
    /// the UI. It needs OpenBook's full load, since CurrencyVariables is unset before that.
    /// </summary>
    public void UpdateCurrenciesValues()
    {
        int[] _currencies_values = new int[CurrencyVariables.Length];

        for (int _i = 0; _i < CurrencyVariables.Length; _i++)
        {
            _currencies_values[_i] = FlowPlayer.GetVariableValueByName(CurrencyVariables[_i]);
        }

        UIC.SetCurrenciesValue(_currencies_values);

        UIC.BookUI.UpdateKarmaState();
    }

    /// <summary>
    /// Pushes currency values from save data into the flow player and refreshes the display.
    /// </summary>
    public void SyncCurrenciesValues()
    {
        //if we've IAA, error
        if (!WasOpenedInThisSession || FlowPlayer == null)
        {
            return;
        }

        FlowPlayer.SetPremiumVars(GameController.instance.DataC.GetSafeCurrencies());
        UpdateCurrenciesValues();
    }

    /// <summary>
    /// Rebuilds the choice from the saved branch list, because CurrentFragmentBranchesInfo is
    /// already null once the choice was first built.
    /// </summary>
    public void ReloadChoiceIfItsActive()
    {
        if (!WasOpenedInThisSession || FlowPlayer == null)
        {
            return;
        }

        Debug.Log("ReloadChoiceIfItsActive");
        if (CurrentChoice != null)
        {
            UIC.ClearDialogEntries();

            GenerateChoice(true);
        }
    }

    /// <summary>
    /// Rewrites the last position so the flow player's premium values after a purchase reach the
    /// save data.
    /// </summary>
    public void ResaveSnapshotAfterPurchase()
    {
        if (!WasOpenedInThisSession || FlowPlayer == null)
        {
            return;
        }

        Debug.Log("ResaveSnapshotAfterPurchase");
        SaveSnapshot(ESnapshotType.LastDialogPhrase);
    }

    /// <summary>
    /// Compares the named flow variable with _value using the requested operator; an operator that
    /// is not listed yields false. For example, a variable at 3 with MoreOrEqual and 3 gives true.
    /// </summary>
    public bool CheckArticyCondition(string _var_name, int _value, EChoiceEntryCompareType _ctype)
    {
        int _actual_value = AJFlowPlayer.instance.GetVariableValueByName(_var_name);

        bool _compare_result = false;

        switch (_ctype)
        {
            case EChoiceEntryCompareType.Equal:
                return _actual_value == _value;

            case EChoiceEntryCompareType.Less:
                return _actual_value < _value;

            case EChoiceEntryCompareType.LessOrEqual:
                return _actual_value <= _value;

            case EChoiceEntryCompareType.More:
                return _actual_value > _value;

            case EChoiceEntryCompareType.MoreOrEqual:
                return _actual_value >= _value;

            case EChoiceEntryCompareType.NonEqual:
                return _actual_value != _value;
            default:
                break;
        }

        return _compare_result;
    }

    /// <summary>
    /// Turns a short currency name into its flow variable by prefixing "Currency." and capitalising
    /// the first letter, so "keys" becomes "Currency.Keys". It then compares the same way as
    /// CheckArticyCondition. The name must be non-empty. Because the method is static, it finds the
    /// flow player with FindObjectOfType on each call.
    /// </summary>
    public static bool CheckChoiceCondition(string _var_name, int _value, EChoiceEntryCompareType _ctype)
    {
        // local currency fix
        string _real_curr_name = "Currency." + _var_name[0].ToString().ToUpper() + _var_name.Substring(1);

        int _actual_value = FindObjectOfType<AJFlowPlayer>().GetVariableValueByName(_real_curr_name);

        bool _compare_result = false;

        switch (_ctype)
        {
            case EChoiceEntryCompareType.Equal:
                return _actual_value == _value;

            case EChoiceEntryCompareType.Less:
                return _actual_value < _value;

            case EChoiceEntryCompareType.LessOrEqual:
                return _actual_value <= _value;

            case EChoiceEntryCompareType.More:
                return _actual_value > _value;

            case EChoiceEntryCompareType.MoreOrEqual:
                return _actual_value >= _value;

            case EChoiceEntryCompareType.NonEqual:
                return _actual_value != _value;
            default:
                break;
        }

        return _compare_result;
    }

    /// <summary>
    /// Deletes all PlayerPrefs, persists that, then reloads the scene at build index 0.
    /// </summary>
    public void StartNewGameHandler()
    {
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();

        Application.LoadLevel(0); // restart level
    }

    /// <summary>
    /// Only with a connection does it leave the book for the shop. The book is closed without
    /// forcing, so no mid-chapter exit is recorded. Without a connection, an information window
    /// with native text is shown.
    /// </summary>
    public void OpenShop(bool _diamonds)
    {
        GameController.instance.ExternalC.LightCheckInternetWrapper(() =>
        {
            CloseBook(false);
            GameController.instance.MenuUI.OpenMainScreen(false);
            GameController.instance.MenuUI.OpenShopScreenFromStory(_diamonds);
        }, () =>
        {
            GameController.instance.MenuUI.OpenInformationWindow(Localiz.Native("Для выполнения этого действия требуется интернет-соединение. Если оно активно - пожалуйста, подождите немного или перезапустите игру."), string.Empty);
        });
    }

    public void OpenVIP()
    {
        GameController.instance.MenuUI.VIPUI.Open(EVIPWindowReferer.EndChapterWindow);
    }

    /// <summary>
    /// Handles every object at which the flow player stops, dispatching on type. A Hub starts or
    /// restarts a chapter, a DialogueFragment is shown and saved, and an Instruction runs each
    /// statement. A Condition picks output 0 or 1, a Jump may arm a restart or checkpoint restore,
    /// and a Dialogue changes the subchapter. Most branches call FlowPlayer.Play again, which can
    /// re-enter this method; a fragment stops and waits for Continue. Currencies are refreshed at
    /// the end unless a branch returns early.
    /// </summary>
    public void OnFlowPlayerPaused(AJObj aObject)
    {
        //no instructions, hide choice ui
        if (CurrentChoice != null)
        {
            UIC.ClearDialogEntries();

            CurrentChoice = null;
        }

        //play articy utility objects here, skip like in floweditor
        if (aObject.EType == AJType.Hub)
        {
            // Every hub resets both first-in-chapter flags, so the next subchapter skips its
            // divider and the next fragment saves a chapter snapshot.
            FirstSubchapterInChapter = true;
            FirstDFInChapter = true;

            //if hub is chapter
            if (AfterJumpToChapterStart)
            {
                // A restart jump leads here. The chapter-start variables are restored instead of
                // overwritten, and the chapter's analytics record counts a restart.
                AfterJumpToChapterStart = false;

                //load last chapter vars
                LoadSnapshot(LoadData.GetSnapshot(ESnapshotType.LastChapterStart));
                GetBookUIC().SkipChangeLocationWaitingWithDelay();

                //show info about current restart
                UIC.ShowAdditionalInfo(Localiz.G("InBookNotifyChapterReloaded"));

                if (SaveLoad.Data.ChapterAnalytics != null)
                {
                    SaveLoad.Data.ChapterAnalytics.RestartChapter();
                }
            }
            else
            {
                //first time load chapter, save current variables
                SaveSnapshot(ESnapshotType.LastChapterStart);

                // The chapter-start state has just been saved. Analytics begin only if no chapter
                // is being tracked yet, so reaching a hub again does not open a second record.
                if (!SaveLoad.Data.IsActiveChapter)
                {
                    SaveLoad.Data.ChapterAnalytics = new ChapterAnalyticsData(BundlesController.instance.Meta.UniqueID, "v1", CurrentChapterIndex + 1, BundlesController.instance.GetBookCurrenciesVars());
                    SaveLoad.Data.IsActiveChapter = true;
                    AnalyticsC.Instance.StartChapterPassing(SaveLoad.Data.ChapterAnalytics.Copy());
                }
            }


            FlowPlayer.Play(0);
        }
        else if (aObject.EType == AJType.DialogueFragment)
        {
            // Counts every fragment, including one that leaves below for a subchapter change.
            DFCountFromChapterStart++;

            if (DFCountFromChapterStart > 5 && AnalyticsC.Instance != null && AnalyticsC.Instance.ZT_WaitForPlayerContinueChapterState)
            {
                AnalyticsC.Instance.SendZeroTicketsPlayerContinueChapter();
            }

            string _entity_parent = aObject.Properties.Parent;

            // A fragment from a different subchapter switches subchapter first and returns. The
            // forced change replays this fragment, and the replay passes this check once
            // CurrentSubchapterID holds the parent's Id.
            if (string.IsNullOrEmpty(CurrentSubchapterID))
            {
                CurrentSubchapterID = _entity_parent;
            }
            else
            {
                //fixes all but flow visual problem with not skipping in subchapter change

                if (CurrentSubchapterID != _entity_parent)
                {
                    ChangeSubchapter(FlowPlayer.ObjectsList[_entity_parent], true);
                    return;
                }
            }

            //save headposition too
            SaveLoad.Data.Stats.LastOpenedStoryID = BundlesController.instance.Meta.UniqueID;
            // Stats record the last position for the current bundle before the snapshot is
            // written.
            SaveLoad.Data.Stats.LastOpenedChapterN = CurrentChapterIndex + 1;
            SaveLoad.Data.Stats.LastPhraseTechId = aObject.Properties.TechnicalName;

            SaveSnapshot(ESnapshotType.LastDialogPhrase);

            if (FirstDFInChapter)
            {
                SaveChapterSnapshot();
                Debug.Log("!!! saved chapter snapshot");
                FirstDFInChapter = false;
            }

            string _stg_dirs = aObject.Properties.StageDirections;

            // While AIReader is active, fragments it has already shown are passed through Continue
            // without reaching the UI.
            if (AIReader.Instance.isActive())
            {
                if (AIReader.Instance.HasDFBeenShown(FlowPlayer.GetCurrentObjectId()))
                {
                    Debug.Log("skip " + FlowPlayer.GetCurrentObjectId());
                    Continue();
                    return;
                }
            }
            else
            {
                string _stage_dirs_text = LocalizC.GetBookLocalizString(_stg_dirs);
                // Tutorial steps come from stage-direction text containing "t". For "t3;", the
                // letters and semicolons are removed, "3" parses, and step 3 is sent; text that
                // does not parse sends nothing.
                if (SaveLoad.Data.IsTutorialActive != string.Empty && _stage_dirs_text.Contains("t"))
                {
                    string _number_string = _stage_dirs_text.Replace("t", string.Empty).Replace(";", string.Empty);
                    int _number;
                    if (int.TryParse(_number_string, out _number))
                    {
                        AnalyticsC.Instance.SendTutorialStep(_number);
                    }
                }
            }

            //parse aobj
            string _speaker_aid = aObject.Properties.Speaker;

            string _speaker_name_ref = FlowPlayer.GetSpeakerDisplayName(_speaker_aid);
            string _speaker_name = LocalizC.GetBookLocalizString(_speaker_name_ref);

            string _ch_atlas_name = BC.GetChAtlasNameByAID(_speaker_aid);

            AJMetaCharacterData _ch_data = BC.GetCHMetaDataByAID(_speaker_aid);

            if (_ch_atlas_name == "Main")
            {
                _speaker_name = GetPlayerName();
            }

            // Emotion defaults to Standart. The fragment colour selects the first _range entry
            // whose red, green and blue each differ by less than 20, and that entry's index is
            // cast to EChEmotion; alpha is ignored. For example, (250, 10, 5) is within 20 of
            // entry 0 on every channel, so index 0 is used. A colour matching no entry keeps
            // Standart.
            EChEmotion _emotion = EChEmotion.Standart;

            Func<Color32, Color32, bool> _color_range_check = (_a, _b) => ((Math.Abs(_a.r - _b.r) < 20) && (Math.Abs(_a.g - _b.g) < 20) && (Math.Abs(_a.b - _b.b) < 20));

            Color32 _actual_color = aObject.Properties.Color;
            Color32[] _range = { new Color32(255, 0, 0, 0), new Color32(0, 110, 20, 0), new Color32(41, 6, 88, 0), new Color32(255, 134, 0, 0), };

            for (int _i = 0; _i < _range.Length; _i++)
            {
                if (_color_range_check(_range[_i], _actual_color))
                {
                    _emotion = (EChEmotion)_i;
                    break;
                }
            }

            string _text = LocalizC.GetBookLocalizString(aObject.Properties.Text);

            //replace pname, debug var are Pname replace too.
            _text = _text.Replace("pname", PlayerName).Replace("Pname", PlayerName);

            UIC.ShowDialogueFragment(_speaker_name, _ch_data, _emotion, _text);
        }
        else if (aObject.EType == AJType.Instruction)
        {
            // The expression is escaped, literal \n and \r sequences are removed from the escaped
            // text, and it is split on ';'. "x = 1;y += 2;" yields two statements and an empty
            // last piece.
            string raw_script = aObject.Properties.Expression;

            string[] _split_by_separator = Articy.Unity.StringUtils.EscapeString(raw_script).Replace("\\n", string.Empty).Replace("\\r", string.Empty).Split(';');
            foreach (string _r in _split_by_separator)
            {
                // Empty pieces are skipped. The rest are matched by substring in the order below,
                // so a statement containing "Checkpoint" never reaches the later keywords.
                // Matching is case-sensitive: "END" matches and "end" does not.
                if (string.IsNullOrEmpty(_r)) continue;

                //check raw var
                if (_r.Contains("Checkpoint"))
                {
                    // Arriving through a checkpoint jump restores the stored checkpoint; any other
                    // arrival saves a fresh one.
                    if (AfterJumpToCheckpoint)
                    {
                        AfterJumpToCheckpoint = false;

                        LoadSnapshot(LoadData.GetSnapshot(ESnapshotType.LastCheckpoint));
                        GetBookUIC().SkipChangeLocationWaitingWithDelay();

                        UIC.ShowAdditionalInfo(Localiz.G("InBookNotifyCheckpointLoaded"));
                    }
                    else
                    {
                        SaveSnapshot(ESnapshotType.LastCheckpoint);

                        UIC.ShowAdditionalInfo(Localiz.G("InBookNotifyCheckpointSaved"));
                    }
                }
                else if (_r.Contains("Restart"))
                {
                    // Only arms the reload; the next Jump object carries it out.
                    NextJumpIsReloadChapter = true;
                    Debug.Log("_raw_script == Restart;");
                }
                else if (_r.Contains("END"))
                {
                    // Returns without the save, Play and currency refresh below, so the flow stops
                    // at the end window.
                    UIC.BookUI.ShowChapterEndWindow(true, false);
                    return;
                }
                else if (_r.Contains("pname"))
                {
                    continue;
                }
                else
                {
                    // Other statements are parsed and applied; the side effects below depend on
                    // the variable name.
                    AInstruction _instruction = new AInstruction(_r);

                    if (!_instruction.BadParse)
                    {
                        FlowPlayer.ApplyInstruction(_instruction);

                        // A Currency change, other than HideCurrency and other than a direct
                        // assignment, shows a gain or loss and updates chapter analytics. For
                        // example, Decrement by 5 gives _res_value -5. The UI receives the
                        // variable's position in CurrencyVariables minus 2.
                        if (_instruction.Variable.Contains("Currency") && !_instruction.Variable.Contains("HideCurrency") && _instruction.ActionType != DInstuctionAction.Equal)//increase or decrease resources
                        {
                            int _res_index = new List<string>(CurrencyVariables).IndexOf(_instruction.Variable);
                            int _res_value = (_instruction.ActionType == DInstuctionAction.Decrement ? -1 : 1) * _instruction.Value;

                            UIC.ShowIncreaseResourcesBlock(_res_index - 2, _res_value);

                            if (SaveLoad.Data.IsActiveChapter && SaveLoad.Data.ChapterAnalytics != null)
                            {
                                SaveLoad.Data.ChapterAnalytics.ChangeCurrency(_instruction.Variable, _res_value);
                            }
                        }
                        else if (_instruction.Variable.Contains("Remember"))
                        {
                            //show consequences
                            UIC.ShowConsequencesBlock();
                        }
                        else if (_instruction.Variable.Contains("Location.loc"))
                        {
                            // The instruction's numeric value is the location id, which bundle
                            // metadata maps to an AID.
                            int _lid = _instruction.Value;

                            AJMetaLocationData _ldata = BundlesController.instance.GetLocationMetaDataByID(_lid);
                            ChangeLocationSprite(_ldata.AID);
                            ChangeLocationIdle(_ldata.AID);
                        }
                    }
                    else
                    {
                        Debug.LogError("FAIL DURING PARSING INSTRUCTION " + _r);
                    }

                    // Music is read from the raw statement text whether or not parsing succeeded.
                    // "Silence" or "false" mutes the music. "true" with a known genre word
                    // switches to that genre, and "true" without one falls back to silence. A
                    // statement with none of these words leaves the music unchanged.
                    if (_r.Contains("Music"))//music, silence too
                    {
                        if (_r.Contains("Silence") || _r.Contains("false"))
                        {
                            ChangeMusic(EMusicType.Silence);
                        }
                        else if (_r.Contains("true"))
                        {
                            if (_r.Contains("Adventure"))
                            {
                                ChangeMusic(EMusicType.Adventure);
                            }
                            else if (_r.Contains("Battle"))
                            {
                                ChangeMusic(EMusicType.Battle);
                            }
                            else if (_r.Contains("Drama"))
                            {
                                ChangeMusic(EMusicType.Drama);
                            }
                            else if (_r.Contains("Fear"))
                            {
                                ChangeMusic(EMusicType.Fear);
                            }
                            else if (_r.Contains("Romance"))
                            {
                                ChangeMusic(EMusicType.Romantic);
                            }
                            else
                            {
                                ChangeMusic(EMusicType.Silence);
                            }
                        }
                    }
                }
            }

            // After all statements, the state is saved and the flow continues on output 0.
            SaveSnapshot(ESnapshotType.LastDialogPhrase);
            FlowPlayer.Play(0);
        }
        else if (aObject.EType == AJType.Condition)
        {
            //fixes skipping exit id for save not via dialog
            if (AIReader.Instance.isActive())
            {
                // Under AIReader, conditions are not evaluated here. The position is saved and the
                // condition id is handed to AIReader, and this method does not play the flow on.
                SaveLoad.Data.Stats.LastOpenedStoryID = BundlesController.instance.Meta.UniqueID;
                SaveLoad.Data.Stats.LastOpenedChapterN = CurrentChapterIndex + 1;
                SaveLoad.Data.Stats.LastPhraseTechId = aObject.Properties.TechnicalName;

                SaveSnapshot(ESnapshotType.LastDialogPhrase);
                AIReader.Instance.ChoiceHasBeenShownHandler(false, aObject.Properties.Id, GetLastPointSnapshot(),2);
            }
            else
            {
                // Without "||", the result starts true and any false part clears it. With "||", it
                // starts false and any true part sets it. Both operators become the same
                // separator, so "a>1 && b<2 || c==0" is evaluated as an OR of all three parts.
                // Parts that fail to parse are logged and leave the result unchanged.
                string raw_script = aObject.Properties.Expression;

                bool _ors = raw_script.Contains("||");
                bool compare_result = false;

                if (!_ors)
                {
                    compare_result = true;
                }

                string[] _split_by_separator = raw_script.Replace("&&", "|").Replace("||", "|").Split('|');
                Debug.Log("condFragment " + aObject.Properties.Expression);

                foreach (string _entry in _split_by_separator)
                {
                    Debug.Log("entry " + _entry);
                    //check raw var
                    if (string.IsNullOrEmpty(_entry)) continue;

                    ACondition _condition = new ACondition(_entry);

                    if (!_condition.BadParse)
                    {
                        bool _eresult = CheckArticyCondition(_condition.Variable, _condition.Value, _condition.CompareType);

                        //проверки на рассчеты ор, до этого результат тру = все рассчеты тру
                        Debug.Log("_eresult " + _eresult);

                        if (_ors)
                        {
                            //here must be calc or result
                            if (_eresult == true)
                            {
                                compare_result = true;
                            }
                        }
                        else
                        {
                            //here must be &&

                            if (_eresult == false)
                            {
                                //if result false in '&&' condition, it will be false
                                compare_result = false;
                            }
                        }
                    }
                    else
                    {
                        Debug.LogError("ERROR DURING PARSE CONDITION");
                    }
                }

                Debug.Log("_result " + compare_result);

                // The next fragment gets a karma notice when the book's karma currency name is
                // longer than 4 characters and appears in the expression, ignoring case.
                if (BundlesController.instance.Meta.KarmaCurrency.Length > 4 && raw_script.ToLower().Contains(BundlesController.instance.Meta.KarmaCurrency.ToLower()))
                {
                    UIC.BookUI.SetNextDFragKarmaNotice();
                }

                // The true result follows output 0 and the false result follows output 1.
                FlowPlayer.Play(compare_result ? 0 : 1);
            }
        }
        else if (aObject.EType == AJType.Jump)
        {
            // A pending Restart becomes AfterJumpToChapterStart, which the next Hub handles. Under
            // AIReader, restart jumps and jumps onto instructions end in AIReader's handler
            // instead of playing on.
            AJObj _jump_target_obj = FlowPlayer.ObjectsList[aObject.Properties.Target];

            if (NextJumpIsReloadChapter)
            {
                if (AIReader.Instance.isActive())
                {
                    AIReader.Instance.EndChapterOrFinishJumpHandler();
                    return;
                }

                AfterJumpToChapterStart = true;
                NextJumpIsReloadChapter = false;
            }
            else
            {
                if (FlowPlayer.GetETypeByID(_jump_target_obj.Properties.Id) == AJType.Instruction)
                {
                    //checkpoint instruction
                    if (AIReader.Instance.isActive())
                    {
                        AIReader.Instance.EndChapterOrFinishJumpHandler();
                        return;
                    }

                    // Only targets containing "Checkpoint;" arm the flag, so that instruction
                    // restores instead of re-saving when it is reached.
                    if (_jump_target_obj.Properties.Expression.Contains("Checkpoint;"))
                    {
                        //to prevent endless snapshot load
                        AfterJumpToCheckpoint = true;
                    }
                }
            }

            FlowPlayer.Play(0);
        }
        else if (aObject.EType == AJType.Dialogue)
        {
            ChangeSubchapter(aObject);
        }
        else// hub, etc
        {
            FlowPlayer.Play(0);
        }

        UpdateCurrenciesValues();
    }

    /// <summary>
    /// Resets the main override, records the subchapter and applies its attachments. Location
    /// attachments change the background and ambience; Entity attachments set the main override
    /// from the entity's atlas name. An unforced change then plays on, while a forced one replays
    /// the current object. A divider is shown between subchapters, except for the first one in a
    /// chapter or while AIReader is active.
    /// </summary>
    public void ChangeSubchapter(AJObj _subc_obj, bool _forced = false)
    {
        CurrentOverridedMainID = string.Empty;
        CurrentSubchapterID = _subc_obj.Properties.Id;
        List<string> _attachments = _subc_obj.Properties.Attachments;

        Action _change_action = () =>
        {
            for (int _i = 0; _i < _attachments.Count; _i++)
            {
                AJType _type = FlowPlayer.GetETypeByID(_attachments[_i]);
                string _val = _attachments[_i];

                if (_type == AJType.Location)
                {
                    ChangeLocationSprite(_val);
                    ChangeLocationIdle(_val);
                }
                else if (_type == AJType.Entity)
                {
                    CurrentOverridedMainID = BC.GetChAtlasNameByAID(_val);
                    Debug.Log("!!!FIND CurrentOverridedMainID " + CurrentOverridedMainID);
                }
            }

            if (!_forced)
            {
                FlowPlayer.Play(0);
            }
            else
            {
                FlowPlayer.ReplayCurrentObj();
            }
        };

        if (AIReader.Instance.isActive())
        {
            //always without divider
            _change_action();
            return;
        }

        if (FirstSubchapterInChapter)
        {
            //skip devider
            FirstSubchapterInChapter = false;

            _change_action();
        }
        else
        {
            UIC.BookUI.ShowSubchapterDivider(_change_action);
        }
    }

    /// <summary>
    /// Both fields refer to the same list. Continue later nulls only the first, so the second still
    /// holds the branches for regeneration.
    /// </summary>
    public void OnBranchesUpdated(List<AJObj> aBranches)
    {
        CurrentFragmentBranchesInfo = aBranches;
        LastFragmentBranchesInfoForRegeneratingChoice = aBranches;
    }

    /// <summary>
    /// Decides whether the chosen entry may be taken. Conditional and multi-condition entries need
    /// their stored comparison to be true, and priced entries need enough resources. AIReader
    /// always allows the entry, and _from_premium_purchase bypasses the check. An allowed entry
    /// plays its branch and resets the countdown. A blocked entry priced in premium or keys opens
    /// the buy window; any other blocked entry only plays a click.
    /// </summary>
    public void ChooseChoiceEntryHandler(int _id, bool _from_premium_purchase = false)
    {
        ChoiceEntry _entry = CurrentChoice.Entries[_id];

        bool _condition_approved = true;
        bool _need_to_spend = false;

        bool _premium_choice = false;

        if (_entry.Type != EChoiceEntryType.Simple)
        {
            if (_entry.Type == EChoiceEntryType.WithCondition)
            {
                ChoiceEntryWithCondition _new_entry = (ChoiceEntryWithCondition)_entry;
                if (!_new_entry.CompareResult)
                {
                    _condition_approved = false;
                }
            }
            else if (_entry.Type == EChoiceEntryType.WithPrice)
            {
                ChoiceEntryWithPrice _new_entry = (ChoiceEntryWithPrice)_entry;
                if (!_new_entry.EnoughResources)
                {
                    _condition_approved = false;
                }

                // Currency names are compared ignoring case. Only "premium" and "keys" mark an
                // entry as one that spends, and premium selects the premium sound and window
                // variant.
                if (_new_entry.PriceCurrency.ToLower() == "premium")
                {
                    _premium_choice = true;
                    _need_to_spend = true;
                }

                if (_new_entry.PriceCurrency.ToLower() == "keys")
                {
                    _premium_choice = false;
                    _need_to_spend = true;
                }
            }
            else if (_entry.Type == EChoiceEntryType.WithMultiCondition)
            {
                ChoiceEntryWithMultiCondition _new_entry = (ChoiceEntryWithMultiCondition)_entry;
                if (!_new_entry.CompareResult)
                {
                    _condition_approved = false;
                }
            }
        }

        if (AIReader.Instance.isActive())
        {
            _condition_approved = true;
        }

        if (_condition_approved || _from_premium_purchase)//can be used
        {
            if (_premium_choice)
            {
                SoundC.Play(GameSoundE.B_DialogChoiceClickPremium);
            }
            else
            {
                if (CurrentChoice.Type == EDialogChoiceType.Common)
                {
                    SoundC.Play(GameSoundE.B_DialogChoiceClickRegular);
                }
                else
                {
                    SoundC.Play(GameSoundE.B_DialogChoiceClickRegularTimer);
                }
            }

            //analytics
            if (AnalyticsC.Instance.IsWaitingForFinishPremiumChoice())
            {
                // Analytics type is 2 after a purchase, 1 for a premium-priced pick, and 0
                // otherwise.
                int _type = _from_premium_purchase ? 2 : (_need_to_spend && _premium_choice) ? 1 : 0;
                AnalyticsC.Instance.FinishPremiumChoice(_type);
            }

            // _id is both the index into CurrentChoice.Entries and the flow output index, so entry
            // order has to match branch order.
            FlowPlayer.Play(_id);

            //jump to next condition
            if (!AIReader.Instance.isActive())
            {
                FlowPlayer.Play(0);
            }

            GameController.instance.NotificationC.UpdateAllNotifications();
            RandomChoiceTimer = 0;
        }
        else
        {
            SoundC.Play(GameSoundE.M_DefaultClick);

            // The limit is the compare value or the price, and stays 0 for multi-condition
            // entries. It is used only by the buy window.
            int _compare_limit = 0;

            if (_entry.Type == EChoiceEntryType.WithCondition)
            {
                ChoiceEntryWithCondition _new_entry = (ChoiceEntryWithCondition)_entry;
                _compare_limit = _new_entry.CompareValue;
            }
            else if (_entry.Type == EChoiceEntryType.WithPrice)
            {
                ChoiceEntryWithPrice _new_entry = (ChoiceEntryWithPrice)_entry;
                _compare_limit = _new_entry.PriceValue;
            }


            if (_need_to_spend)
            {
                UIC.BookUI.ShowBuyPremiumWindow(_premium_choice, _id, _compare_limit);
            }
        }
    }

    public bool GetLockEscapeHandlerState()
    {
        return UIC.BookUI.GetLockEscapeHandlerState();
    }

    public int GetCurrentChapterN()
    {
        return CurrentChapterIndex + 1;
    }

    /// <summary>
    /// Advances the chapter, clears its paid flag and saves, so the stored snapshot carries the new
    /// index that GetActualChapterN reads.
    /// </summary>
    public void IncCurrentChapter()
    {
        CurrentChapterIndex++;

        LoadData.WasCurrentChapterPaid = false;
        SaveSnapshot(ESnapshotType.LastDialogPhrase);
    }

    /// <summary>
    /// Reads every currency variable straight from the bundle list, so it does not depend on
    /// CurrencyVariables.
    /// </summary>
    public Dictionary<string, int> GetCurrenciesSnapshot()
    {
        Dictionary<string, int> _data = new Dictionary<string, int>();
        List<string> _vars = BundlesController.instance.GetBookCurrenciesVars();
        for (int _i = 0; _i < _vars.Count; _i++)
        {
            _data.Add(_vars[_i], FlowPlayer.GetVariableValueByName(_vars[_i]));
        }

        return _data;
    }

    /// <summary>
    /// true reads "Currency.Premium" and false reads "Currency.Keys".
    /// </summary>
    public int GetPremCurrencyValue(bool _diamond)
    {
        return _diamond ? FlowPlayer.GetVariableValueByName("Currency.Premium") : FlowPlayer.GetVariableValueByName("Currency.Keys");
    }

    /// <summary>
    /// The countdown runs only outside AIReader and while the book is open, and the UI updates when
    /// the rounded-up seconds change. Starting at 10.01, the value rounds to 11; after a 0.02 s
    /// frame it is 9.99, which rounds to 10, so 10 is shown first. When the value lands in (-1, 0],
    /// it rounds to 0 and a random entry is chosen. The integer RandomRange excludes its upper
    /// bound, so every index is valid.
    /// </summary>
    private void Update()
    {
        if (!AIReader.Instance.isActive())
        {
            if (IsOpeningRightNow && RandomChoiceTimer > 0f)
            {
                int _before_time = Mathf.CeilToInt(RandomChoiceTimer);

                RandomChoiceTimer -= Time.deltaTime;

                int _after_time = Mathf.CeilToInt(RandomChoiceTimer);

                if (_before_time != _after_time)
                {
                    UIC.UpdateTimer(_after_time);

                    if (_after_time == 0 && CurrentChoice != null)
                    {
                        //issue #92
                        int _random_entry = UnityEngine.Random.RandomRange(0, CurrentChoice.Entries.Length);
                        ChooseChoiceEntryHandler(_random_entry);
                    }
                }
            }
        }

        if (IsOpeningRightNow)
        {
            if (SaveLoad.Data.IsActiveChapter && SaveLoad.Data.ChapterAnalytics != null)
            {
                SaveLoad.Data.ChapterAnalytics.AddTimer(Time.deltaTime);
            }
        }
    }

    /// <summary>
    /// Builds the choice from either the current or the saved branch list, taking the speaker from
    /// the first branch. A timed choice starts the 10.01 second countdown that Update shows from 10
    /// down to 0.
    /// </summary>
    private void GenerateChoice(bool _regenerate)
    {
        List<AJObj> _source = _regenerate ? LastFragmentBranchesInfoForRegeneratingChoice : CurrentFragmentBranchesInfo;

        string _speaker_aid = _source[0].Properties.Speaker;

        string _speaker_name_ref = FlowPlayer.GetSpeakerDisplayName(_source[0].Properties.Speaker);
        string _speaker_name = LocalizC.GetBookLocalizString(_speaker_name_ref);

        CurrentChoice = new DialogChoice(FlowPlayer.GetCurrentObjectTechId(), _source, GetPlayerName(), _speaker_name, BC.GetCHMetaDataByAID(_speaker_aid));

        UIC.BuildDialogEntries(CurrentChoice);

        if (!AIReader.Instance.isActive() && CurrentChoice.Type == EDialogChoiceType.WithTimer)
        {
            RandomChoiceTimer = 10.01f;
        }
    }

    /// <summary>
    /// Taps are ignored while a choice is waiting or when BookID is null. If the UI reports that a
    /// fragment is still being built, the tap only plays a sound. Otherwise, a fragment with at
    /// most one branch plays on, and one with several branches becomes a choice.
    /// </summary>
    public void Continue()
    {
        if (CurrentChoice != null || BookID == null) return;

        //if waiting for hiding
        if (!AIReader.Instance.isActive() && UIC.BookUI.CheckFinalizationBuildingDialogFrag())
        {
            SoundC.Play(GameSoundE.B_PhraseClick);
            return;
        }

        SoundC.Play(GameSoundE.B_PhraseClick);

        if (CurrentFragmentBranchesInfo == null || CurrentFragmentBranchesInfo.Count <= 1)
        {
            FlowPlayer.Play(0);
        }
        else
        {
            Debug.Log("!!! build _choice");

            GenerateChoice(false);


            CurrentFragmentBranchesInfo = null;
        }
    }
}
