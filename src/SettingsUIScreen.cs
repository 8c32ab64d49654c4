/*
 * Drives the settings panel. Open copies the saved settings into a private SettingsData, the sound
 * and music toggles edit only that copy and redraw their switchers, and Save passes the copy to
 * DataC and the sound controller before closing. Close on its own drops any unsaved edits. In
 * tester builds the panel also shows tools that store debug and VIP modes at once, wipe progress
 * or the asset cache and then quit, or rewind the last opened story to a chosen chapter. Update
 * blanks the result label for those tools when its timer runs out.
 */
using UnityEngine;
using UnityEngine.UI;

public class SettingsUIScreen : MonoBehaviour 
{
	public GameObject RootGO;
	public Transform SoundSwithcer;
	public Transform MusicSwithcer;

    public Text TesterSwitchDBGButtonText;
    public Text TesterSwitchVIPButtonText;

	/// <summary>
	/// Working copy filled in Open. It stays null until Open runs, so the handlers below depend on
	/// the panel having been opened first.
	/// </summary>
	private SettingsData InternalSettings;
    private bool isOpenedState;
    public Text TesterResultLabel;
    public InputField TesterChapterNInput;

    private float TesterResultTimer;

	public void Open() 
	{
		SoundC.Play(GameSoundE.M_OpenSettingsClick);
		
		RootGO.SetActiveRecursively(true);
		
		// A fresh object is built and filled field by field, so toggling the copy leaves the saved
		// settings alone until Save or a tester switch passes it to UpdateSettings.
		InternalSettings 					= new SettingsData();
		
		InternalSettings.SoundIsEnable 		= GameController.instance.DataC.Data.Settings.SoundIsEnable;		
		InternalSettings.MusicIsEnable 		= GameController.instance.DataC.Data.Settings.MusicIsEnable;
		InternalSettings.LangIsEnglish 		= GameController.instance.DataC.Data.Settings.LangIsEnglish;
        InternalSettings.TesterModeDBGState = GameController.instance.DataC.Data.Settings.TesterModeDBGState;
        InternalSettings.TesterModeVIPState = GameController.instance.DataC.Data.Settings.TesterModeVIPState;
		
        // Outside tester builds the whole tester block is hidden, so its button labels are
        // refreshed only when the block is visible.
        if (!GameController.BuildForTesters)
        {
            RootGO.transform.Find("TestersBlock").gameObject.SetActive(false);
        } else {
            TesterUpdateDBGMode();
            TesterUpdateVIPMode();
        }

        HelpUI.ChildTxt(RootGO.transform.Find("RestorePurchasesButton"), "Text").text = Localiz.G("SettingsRestoreButton");
        HelpUI.ChildTxt(RootGO.transform.Find("AcceptButton"), "Text").text = Localiz.G("SettingsAcceptButton");

        UpdateMusicSwitcher();
		UpdateSoundSwithcer();

        HelpUI.ChildTxt(RootGO.transform, "DTD_ID").text = string.Format("ID: {0}", DevToDev.Analytics.UserId);
        
        isOpenedState                       = true;
	}

	public void SwitchSoundHandler()
	{
		SoundC.Play(GameSoundE.M_DefaultClick);
		InternalSettings.SoundIsEnable 		= !InternalSettings.SoundIsEnable;
		UpdateSoundSwithcer();
	}
	
	public void SwitchMusicHandler()
	{
		SoundC.Play(GameSoundE.M_DefaultClick);
		InternalSettings.MusicIsEnable 		= !InternalSettings.MusicIsEnable;
		UpdateMusicSwitcher();
	}

    public void RestorePurchasesHandler()
    {
        SoundC.Play(GameSoundE.M_DefaultClick);
        GameController.instance.MenuUI.OpenInformationWindow(Localiz.Native("На платформе Android покупки восстанавливаются автоматически при запуске игры."), string.Empty, null);
    }

    public void ConnectGameCenterHandler()
    {
        SoundC.Play(GameSoundE.M_DefaultClick);
    }
	
	private void UpdateMusicSwitcher()
	{		
		MusicSwithcer.Find("OffState").gameObject.SetActive(!InternalSettings.MusicIsEnable);		
		MusicSwithcer.Find("OnState").gameObject.SetActive(InternalSettings.MusicIsEnable);
	}
	
	private void UpdateSoundSwithcer()
	{		
		SoundSwithcer.Find("OffState").gameObject.SetActive(!InternalSettings.SoundIsEnable);		
		SoundSwithcer.Find("OnState").gameObject.SetActive(InternalSettings.SoundIsEnable);
	}
    public void TesterSwitchDBGMode()
    {
        // Unlike the sound and music toggles, this one is stored at once. The whole working copy
        // goes to UpdateSettings, so any sound or music change made since Open is stored with it.
        // UpdateJSONInfo runs only after the new state is saved.
        InternalSettings.TesterModeDBGState = !InternalSettings.TesterModeDBGState;
        GameController.instance.DataC.UpdateSettings(InternalSettings);
        GameController.instance.UpdateJSONInfo();
        TesterUpdateDBGMode();
    }

    private void TesterUpdateDBGMode()
    {
        TesterSwitchDBGButtonText.text      = InternalSettings.TesterModeDBGState ? "Отключить DBG" : "Включить DBG";
    }

    public void TesterSwitchVIPMode()
    {
        // The VIP toggle is stored the same way, and ShopInfo.UpdateSubscriptionState then writes
        // the subscription flag, saves and updates the menu.
        InternalSettings.TesterModeVIPState = !InternalSettings.TesterModeVIPState;
        TesterUpdateVIPMode();
        GameController.instance.DataC.UpdateSettings(InternalSettings);
        ShopInfo.UpdateSubscriptionState(InternalSettings.TesterModeVIPState);
    }

    private void TesterUpdateVIPMode()
    {
        TesterSwitchVIPButtonText.text      = InternalSettings.TesterModeVIPState ? "Отключить VIP" : "Включить VIP";
    }
	
	public void Save()
	{
		GameController.instance.DataC.UpdateSettings(InternalSettings);
		// Only the sound flag is passed to the sound controller. Close runs last, so the close
		// click sound also plays on save.
		GameController.instance.SoundC.UpdateSoundStatesFromSettings(InternalSettings.SoundIsEnable);		
		Close();
	}
	
	public void Close()
	{
		RootGO.SetActiveRecursively(false);
		SoundC.Play(GameSoundE.M_CloseOrReturnClick);
        isOpenedState                       = false;
    }

    public bool isOpened()
    {
        return isOpenedState;
    }

    public void TesterCleanProgressHandler()
    {
        // Asks first. On confirmation the progress is reset, and the app quits once the
        // information window's callback runs. Declining does nothing.
        GameController.instance.MenuUI.OpenAskWindow("Все прохождения историй будут удалены! Продолжить?", (bool _result) => {
            if (_result)
            {
                GameController.instance.DataC.ResetProgress();				
				GameController.instance.MenuUI.OpenInformationWindow("Прогресс успешно очищен.", string.Empty, () => {
                    Application.Quit();
                });                
            }
        }, null);
    }

    public void TesterCleanCacheHandler()
    {
        // Bundles are unloaded first because Caching.ClearCache returns false while cached bundles
        // are in use. The app quits after either message.
        BundlesController.instance.UnloadAllAssetBundles();
        if (Caching.ClearCache())
        {
            GameController.instance.MenuUI.OpenInformationWindow("Кэш успешно очищен.", string.Empty, () => {
                Application.Quit();
            });
        } else {
            GameController.instance.MenuUI.OpenInformationWindow("Произошла ошибка! Попробуйте позже.", string.Empty, () => {
                Application.Quit();
            });
        }
    }

    public void TesterSetResultLabel(string _text)
    {
        TesterResultLabel.text = _text;
        TesterResultTimer = 5f;
    }

    public void TesterMoveChapter()
    {
        SaveLoadSystem _sl      = GameController.instance.DataC;
        string _book_id         = _sl.Data.Stats.LastOpenedStoryID;
        string _inputed_chapter = TesterChapterNInput.text;
        int _chapter_number     = 0;
        // A failed parse leaves the number at 0, but _ok is then false, so the call ends at the
        // error label instead of at a snapshot lookup.
        bool _ok                = int.TryParse(_inputed_chapter, out _chapter_number);

        // With no last opened story the method does nothing, not even set the label.
        if (!string.IsNullOrEmpty(_book_id))
        {
            BookLoadData _current_book      = _sl.GetBookData(_book_id);
            // The typed number counts from 1 and snapshots count from 0, so input "3" checks
            // snapshot 2.
            int _chapter_0_n                = _chapter_number - 1;

            if (_ok && _current_book.IsChapterSnapshotExist(_chapter_0_n))
            {
                _current_book.SetChapterSnapshotAsLast(_chapter_0_n);
                
                // Any open chapter analytics is reported finished from a copy. Then the
                // active-chapter flag and the analytics are cleared and the last book is dropped,
                // before the pre-book screen for the same story opens.
                if (_sl.Data.ChapterAnalytics != null)
                {
                    AnalyticsC.Instance.FinishChapterPassing(_sl.Data.ChapterAnalytics.Copy(), false);
                }

                _sl.Data.IsActiveChapter = false;
                _sl.Data.ChapterAnalytics = null;

                GameController.instance.BookC.ClearLastBook();

                Close();
                GameController.instance.MenuUI.PreBookUI.Open(_book_id, false);
            } else {
                TesterSetResultLabel("Вы ещё не проходили эту главу.");
            }
        }
    }

    private void Update()
    {
        // Counts down only while a message is pending. Crossing zero blanks the label through
        // TesterSetResultLabel.
        if (TesterResultTimer > 0f)
        {
            TesterResultTimer -= Time.deltaTime;
            if (TesterResultTimer <= 0f)
            {
                TesterSetResultLabel(string.Empty);
            }
        }
    }
}
