/*
 * Drives a Unity main menu: it scales scroll views and the splash screen to the screen's aspect
 * ratio, builds genre rows of book cards from server genre data, and runs shared modal windows
 * (ask, information, network error, gender, social). Init must run first, since it caches the game
 * controller and calls Adapt, which sets the iPhoneXMode flag that FillGenresList reads. Each
 * modal opener sets a shared escape lock that its closer clears, and Update feeds the Escape key
 * into EscapeHandler, which closes the first open screen in a fixed order or asks to quit.
 * FillGenresList also picks the locked book with the earliest update date, and Update polls it to
 * refresh its label or reload data. HelpUI supplies the extension helpers for cloning and finding
 * child UI elements.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine.UI;

public class MenuUIController : MonoBehaviour
{
	/// <summary>
	/// Cached in Init; every method that reads GC needs Init to have run first.
	/// </summary>
	GameController GC;
	public GameObject TopBlockGO;
	public GameObject CanvasGO;
	public GameObject MainScreen;
	public GameObject LoadingScreen;
	public Transform AskGenderWindow;
	public GameObject LightLoadingScreenGO;
	public GameObject SocialNetworksWindowGO;
	public RectTransform InformationWindowRoot;
	public RectTransform AskWindowRoot;
	public GameObject VideoAdRewardWindow;
	public Text VideoAdRewardWindowText;
	public Text LoadingScreenText;
	public Image LoadingScreenFillLine;
	public RectTransform MainScrollView_RTF,
						 ShopScrollView_RTF;
	public RectTransform RateWindowAndroid;
	public Text[] CurrenciesValue;
	public ShopUIController ShopUI;
	public VIPSubscriptionUIC VIPUI;
	public PreBookUIController PreBookUI;
	public SettingsUIScreen SettingsUI;
	public MainDynamicSlider SliderUI;
	public GameLoadingScreenUI GameLoadingUI;
	public SponsorScreenUIC SponsorUI;
	public RectTransform NetworkErrorWindow;
	/// <summary>
	/// Callback from ShowInternetErrorWindow, run with true after a successful recheck; null means
	/// the window's button only closes it.
	/// </summary>
	private Action<bool> TryConnectionAgainHandler;
	/// <summary>
	/// The checking flag stops a second connection check from starting while one is pending; repeat
	/// mode decides whether the error window's button retries or closes.
	/// </summary>
	private bool DuringCheckingInternetConnection,
				 NoInternetWindowRepeatMode;
	private Action CloseInformationWindowHandler;
	/// <summary>
	/// Receives true from the confirm button and false from the cancel button; replaced by each
	/// OpenAskWindow call.
	/// </summary>
	private Action<bool> AskWindowHandler;
	public RectTransform GenreBlockRecent;
	public Sprite[] BookCovers;
	/// <summary>
	/// UpdateSubscriptionState sets the delayed flag when it arrives before the first genre build,
	/// and FillGenresList then replays it once the list exists.
	/// </summary>
	private bool GenresListWasBuilt, DelayedUIUpdateSubscription;
	/// <summary>
	/// Genre row clones from the last build, destroyed at the start of the next build so rows never
	/// stack.
	/// </summary>
	private List<GameObject> GeneratedGenresLines;
	private List<string> GeneratedRecentList;
	/// <summary>
	/// Tracks the locked book whose update date is earliest; null when no book on the menu is
	/// waiting for an update.
	/// </summary>
	private UINearestBookTimer TrackingBookTimer;
	/// <summary>
	/// Set by Adapt on tall screens; FillGenresList adds extra content height when it is true.
	/// </summary>
	public bool iPhoneXMode;

	//loading
	private bool LoadingScreenIsOpened;
	/// <summary>
	/// Single pending callback run once by HideLoadingScreen; a later SetEndLoadingFunc replaces an
	/// earlier one that has not run yet.
	/// </summary>
	private Action FuncWaitingForLoadingFinish;
	//escape
	private bool LockEscapeHandlerState = false;


	/// <summary>
	/// Activates the top bar and main screen recursively before OpenMainScreen and Adapt, so the
	/// Find lookups and ScrollRect used in Adapt hit active objects; the slider is launched in free
	/// mode when there is no VIP subscription.
	/// </summary>
	public void Init()
	{
		GC = GameController.instance;

		TopBlockGO.SetActiveRecursively(true);
		MainScreen.SetActiveRecursively(true);
		OpenMainScreen();
		Adapt();

		SliderUI.Launch(!ShopInfo.GetVIPSubscriptionState());
		UpdateTopBlockAccountType();
	}


	private void LockEscapeHandler()
	{
		LockEscapeHandlerState = true;
	}

	private void UnlockEscapeHandler()
	{ 
		LockEscapeHandlerState = false;
	}


	public void VisibleLightLoading(bool _state)
	{
		LightLoadingScreenGO.gameObject.SetActive(_state);
	}


	/// <summary>
	/// Scales layout to the aspect ratio relative to 16:9. Example: 1080x2160 gives ratio 2.0 and
	/// diff 0.889, so a 1000-high scroll view grows to 1125; 1536x2048 gives diff 1.333, above
	/// 1.25, so the main view loses a further 20 units.
	/// </summary>
	private void Adapt()
	{
		float _ratio = (float)UnityEngine.Screen.height / UnityEngine.Screen.width;
		float _diff = 16f / 9f / _ratio;

		// Changing sizeDelta grows the view around its pivot, so the content is moved by half the
		// height change; for 1000 to 1125 the content's anchored y rises by 62.5 to stay at the
		// top edge.
		Action<RectTransform, bool> _resize = delegate(RectTransform _sv, bool _ipad_except)
		{
			//resize
			Vector3 _sv_size = _sv.sizeDelta;
			float _old_y = _sv_size.y,
				  _new_y;

			_new_y = _old_y / _diff;

			_sv_size.y = _new_y + (_ipad_except ? -20f : 0f);
			_sv.sizeDelta = _sv_size;
			//reposition a content insade
			HelpUI.ChildRTF(_sv.Find("Viewport"), "Content").anchoredPosition -= new Vector2(0, (_old_y - _new_y) / 2f);
		};
		
		// Only the main view gets the tablet reduction; the shop view is always scaled without it.
		_resize(MainScrollView_RTF, (_diff > 1.25f));
		_resize(ShopScrollView_RTF, false);

		//Iphone X
		if(_diff < 0.88f)
		{
			// A diff below 0.88 means a screen taller than about 2:1, such as 1125x2436 (diff
			// 0.821); 1080x2160 (diff 0.889) stays in normal mode.
			CanvasGO.transform.Find("TopBlock").Find("IphoneXWrapper").gameObject.GetComponent<Image>().enabled = true;
			CanvasGO.transform.Find("StartScreen").localPosition -= new Vector3(0, 45, 0);
			CanvasGO.transform.Find("TopBlock").Find("Root").localPosition -= new Vector3(0, 45, 0);
			CanvasGO.transform.Find("ShopScreen").localPosition -= new Vector3(0, 45, 0);

			iPhoneXMode = true;
		}


		//SPLASH LOADING
		_diff = 4f / 3f / _ratio;
		// The splash is scaled against 4:3 instead: scale equals ratio divided by 4/3, so a 2:1
		// screen gives 1.5 and a 4:3 screen gives 1.
		float _splash_scale = 1f / _diff;
		LoadingScreen.transform.localScale = new Vector3(_splash_scale, _splash_scale, _splash_scale);

		SponsorUI.Adapt();
		PreBookUI.Adapt((float)UnityEngine.Screen.height / UnityEngine.Screen.width / (16f / 9f));
		VIPUI.Adapt((float)UnityEngine.Screen.height / UnityEngine.Screen.width / (16f / 9f));

		// The scroll position is set one frame later in ScrollToCR, after layout has used the new
		// sizes; 1 is the top of a vertical ScrollRect.
		StartCoroutine(ScrollToCR(1));
	}


	/// <summary>
	/// The small notice text is cleared when not requested, so a notice from an earlier opening
	/// does not remain.
	/// </summary>
	public void OpenAskGenderWindow(bool _notice_enabled)
	{
		LockEscapeHandler();

		HelpUI.ChildTxt(AskGenderWindow, "Text").text = Localiz.Native("Привет!\n\nПрежде чем продолжить,\nукажите свой пол: ");
		if(_notice_enabled)
		{
			HelpUI.ChildTxt(AskGenderWindow, "SmallText").text = Localiz.Native("ВНИМАНИЕ! Выбор пола в этом окне\nне меняет пол главного героя. Опрос проводится в целях формирования списка новых историй.");
		}
		else
		{
			HelpUI.ChildTxt(AskGenderWindow, "SmallText").text = string.Empty;
		}
		HelpUI.ChildTxt(AskGenderWindow.Find("MaleButton"), "Text").text = Localiz.Native("МУЖСКОЙ");
		HelpUI.ChildTxt(AskGenderWindow.Find("FemaleButton"), "Text").text = Localiz.Native("ЖЕНСКИЙ");

		AskGenderWindow.gameObject.SetActiveRecursively(true);
	}

	public void CloseAskGenderWindow()
	{
		UnlockEscapeHandler();
		AskGenderWindow.gameObject.SetActiveRecursively(false);
	}

	IEnumerator ScrollToCR(float _value)
	{
		yield return new WaitForEndOfFrame();
		MainScrollView_RTF.gameObject.GetComponent<ScrollRect>().verticalNormalizedPosition = _value;
	}


	public void UpdateTopBlockAccountType()
	{
		Image _img = TopBlockGO.transform.Find("Root").Find("AccountTypeButton").gameObject.GetComponent<Image>();
		bool _state = ShopInfo.GetVIPSubscriptionState();
		// The sprite path ends in premium or free, depending on the current subscription state.
		_img.sprite = (Sprite)Resources.Load("UI/AccountTypes/" + (_state ? "premium" : "free"), typeof(Sprite));
	}


	public void ShowSocialNetworksWindow()
	{
		LockEscapeHandler();
		SocialNetworksWindowGO.SetActiveRecursively(true);
	}

	public void HideSocialNetworksWindow()
	{
		UnlockEscapeHandler();
		SocialNetworksWindowGO.SetActiveRecursively(false);
	}


	/// <summary>
	/// A non-null handler turns the button into a retry that runs a connection check; a null
	/// handler makes it a plain close button.
	/// </summary>
	public void ShowInternetErrorWindow(Action<bool> _try_handler)
	{		
		LockEscapeHandler();

		NetworkErrorWindow.gameObject.SetActiveRecursively(true);
		HelpUI.ChildTxt(NetworkErrorWindow, "Title").text = Localiz.G("NoConnectionTitle");
		HelpUI.ChildTxt(NetworkErrorWindow, "Text").text = Localiz.G("NoConnectionText");
		if(_try_handler != null)
		{
			NoInternetWindowRepeatMode = true;
			HelpUI.ChildTxt(NetworkErrorWindow.Find("Button"), "Text").text = Localiz.G("NoConnectionButtonRepeat");
		}
		else
		{
			NoInternetWindowRepeatMode = false;
			HelpUI.ChildTxt(NetworkErrorWindow.Find("Button"), "Text").text = Localiz.G("NoConnectionButtonClose");
		}

		TryConnectionAgainHandler = _try_handler;
	}

	/// <summary>
	/// Close mode just closes; retry mode ignores taps while a check is pending, shows a waiting
	/// text, and on success runs the stored handler before CloseInternetErrorWindow clears it, so
	/// the handler is still set when called.
	/// </summary>
	public void TryInternetAgainHandler()
	{
		SoundC.Play(GameSoundE.M_DefaultClick);

		if(!NoInternetWindowRepeatMode)
		{
			CloseInternetErrorWindow();
			return;
		}

		if(DuringCheckingInternetConnection)
		{
			return;
		}

		HelpUI.ChildTxt(NetworkErrorWindow, "Text").text = Localiz.G("NoConnectionLoadingText");
		DuringCheckingInternetConnection = true;

		GameController.instance.ExternalC.LightCheckInternetWrapper(
		delegate{
			DuringCheckingInternetConnection = false;

			if(TryConnectionAgainHandler != null)
			{
				TryConnectionAgainHandler(true);
			}

			CloseInternetErrorWindow();
		},
		delegate{
			DuringCheckingInternetConnection = false;
			HelpUI.ChildTxt(NetworkErrorWindow, "Text").text = Localiz.G("NoConnectionText");
		}, true);
	}

	public void CloseInternetErrorWindow()
	{
		UnlockEscapeHandler();
		NetworkErrorWindow.gameObject.SetActiveRecursively(false);
		TryConnectionAgainHandler = null;
	}


	public void OpenRateAndroidWindow()
	{
		// Confirming opens the store page; either answer is passed on to the game controller.
		OpenAskWindow(Localiz.Native("Будем благодарны, если Вы\nоцените нас!"), delegate(bool _result)
		{
			if(_result)
			{
				Application.OpenURL("market://details?id=com.welrazo.stories");
			}
			GC.AndroidRateResult(_result);
		},
		new string[]{Localiz.Native("Оценить"), Localiz.Native("Позже")});
	}


	/// <summary>
	/// Button texts need at least two entries: index 0 labels the confirm button and index 1 the
	/// cancel button; null falls back to a yes/no pair.
	/// </summary>
	public void OpenAskWindow(string _text, Action<bool> _handler, string[] _buttons_text = null)
	{
		LockEscapeHandler();

		AskWindowRoot.gameObject.SetActiveRecursively(true);
		HelpUI.ChildTxt(AskWindowRoot, "Text").text = _text;

		if(_buttons_text == null)
		{
			_buttons_text = new string[]{Localiz.Native("Да"), Localiz.Native("Нет")};
		}
		HelpUI.ChildTxt(AskWindowRoot.Find("ConfirmButton"), "Text").text = _buttons_text[0];
		HelpUI.ChildTxt(AskWindowRoot.Find("CancelButton"), "Text").text = _buttons_text[1];

		AskWindowHandler = _handler;
	}

	public void AskWindowYesHandler()
	{
		AskWindowGenericHandler(true);
	}

	public void AskWindowNoHandler()
	{
		AskWindowGenericHandler(false);
	}

	/// <summary>
	/// The escape lock is released first, and the window is hidden before the handler runs, so a
	/// handler that opens a new ask window is not hidden right after.
	/// </summary>
	private void AskWindowGenericHandler(bool _result)
	{
		UnlockEscapeHandler();

		if(AskWindowHandler != null)
		{
			AskWindowRoot.gameObject.SetActive(false);
			AskWindowHandler(_result);
		}
	}


	/// <summary>
	/// An empty or null button text falls back to the localized close label; the close handler runs
	/// only from the big button.
	/// </summary>
	public void OpenInformationWindow(string _text, string _close_button_txt = "", Action _close_handler = null)
	{	
		LockEscapeHandler();

		InformationWindowRoot.gameObject.SetActiveRecursively(true);
		HelpUI.ChildTxt(InformationWindowRoot, "Text").text = _text;
		if(string.IsNullOrEmpty(_close_button_txt))
		{
			_close_button_txt = Localiz.G("InformationWindowClose");
		}
		HelpUI.ChildTxt(InformationWindowRoot.Find("CloseButtonBig"), "Text").text = _close_button_txt;

		CloseInformationWindowHandler = _close_handler;
	}


	/// <summary>
	/// Closes without running or clearing the stored close handler; the next OpenInformationWindow
	/// call replaces it.
	/// </summary>
	public void CloseInformationWindowBySmallButton()
	{
		UnlockEscapeHandler();
		InformationWindowRoot.gameObject.SetActiveRecursively(false);
		SoundC.Play(GameSoundE.M_CloseOrReturnClick);
	}

	public void CloseInformationWindowByBigButton()
	{
		UnlockEscapeHandler();
		SoundC.Play(GameSoundE.M_DefaultClick);
		InformationWindowRoot.gameObject.SetActiveRecursively(false);

		if(CloseInformationWindowHandler != null)
		{
			// Cleared after the call so a later close does not run the same handler again.
			CloseInformationWindowHandler();
			CloseInformationWindowHandler = null;
		}
	}


	public void OpenDowloadBundleError(string _error, Action _close_handler)
	{
		OpenInformationWindow("Ошибка скачивания. Проверьте интернет-соединение и повторите попытку позже.\n<color=red><size=18>" + _error + "</size></color>", string.Empty, _close_handler);
	}


	/// <summary>
	/// Rebuilds every genre row: it destroys the old rows, sizes the scroll content, clones the
	/// hidden GenreBlockRecent template once per genre and the book template once per book, then
	/// records the earliest locked book for Update to track.
	/// </summary>
	public void FillGenresList(ServerGenreData[] _genres)
	{
		if(GeneratedGenresLines != null)
		{
			for(int i = 0; i < GeneratedGenresLines.Count; ++i)
			{
				Destroy(GeneratedGenresLines[i]);
			}
		}

		RectTransform _main_content = HelpUI.ChildRTF(MainScrollView_RTF.Find("Viewport"), "Content");
		RectTransform _footer = HelpUI.ChildRTF(_main_content, "Footer");

		Vector2 _main_content_sizedelta = _main_content.sizeDelta;
		float _main_content_sizedelta_default_y = _main_content_sizedelta.y;

		// For 3 genres the content is 260 + 960 = 1220 high, or 1248 in iPhone X mode.
		_main_content_sizedelta.y = 260 + (iPhoneXMode ? 68 - 40 : 0) + 320 * _genres.Length;
		_main_content.sizeDelta = _main_content_sizedelta;

		Vector2 _footer_anchored_position = _footer.anchoredPosition;

		// The footer sits below the last row: for 3 genres its y is -556 - 640 = -1196.
		_footer_anchored_position.y = -556 - 320 * (_genres.Length - 1);
		_footer.anchoredPosition = _footer_anchored_position;
	
		GeneratedGenresLines = new List<GameObject>();
		// The template is activated so its clones start active; it is hidden again after the loop.
		GenreBlockRecent.gameObject.SetActive(true);

		bool _is_vip = ShopInfo.GetVIPSubscriptionState();
		Text _timer_text = null;
		DateTime _nearest_date = DateTime.MinValue;
		string _nearest_book = string.Empty;
		Sprite _new_book_soon_sprite = (Sprite)Resources.Load("UI/NewBookSoon", typeof(Sprite));
		string _new_label = LocalizController.instance.GetGeneralDictString("BookNewLabel").ToUpper();
		string _upd_label = LocalizController.instance.GetGeneralDictString("BookUpdWeeklyLabel").ToUpper();

		for(int i = 0; i < _genres.Length; ++i)
		{
			string _genre_id = _genres[i].ID;
			RectTransform _pattern;

			_pattern = HelpUI.DuplicateTF(GenreBlockRecent);
			UICategoryPattern _pattern_ref = _pattern.gameObject.GetComponent<UICategoryPattern>();
			GeneratedGenresLines.Add(_pattern.gameObject);

			//resize content pattern
			float _width = _genres[i].Books.Count * 200.0f;
			RectTransform _books_cont_rtf = _pattern_ref.ContentRTF;
			_books_cont_rtf.sizeDelta = new Vector2(_width, _books_cont_rtf.sizeDelta.y);

			//content pattern 400 = 2 books "static" width in default, for every new book need to add 200 pixels (for 4 new 800 pixels)
			RectTransform _book_pattern_rtf = _pattern_ref.BookPatternRTF;
			// A genre with 5 books is 1000 wide, so the first card moves left by (1000 - 400) / 2
			// = 300 to start at the widened row's left side.
			_book_pattern_rtf.anchoredPosition -= new Vector2((_width - 400) / 2, 0);
	
			//genre pattern offset
			_pattern.anchoredPosition -= new Vector2(0, GenreBlockRecent.sizeDelta.y * i);

			//title sprite
			Sprite _sprite_category_title = (Sprite)Resources.Load("UI/GenresHeaders/" + _genre_id, typeof(Sprite));
			Image _category_image = _pattern_ref.TitleBckgImg;
			if(_sprite_category_title != null)
			{
				_category_image.enabled = true;
				_category_image.sprite = _sprite_category_title;
			}
			else
			{
				_category_image.enabled = false;
			}
		
			//title text
			string _genre_title_txt = LocalizController.instance.GetGeneralDictString("GenreName_" + _genre_id);
			if(string.IsNullOrEmpty(_genre_title_txt))
			{
				_genre_title_txt = Localiz.Native("Обновите игру чтобы увидеть новую категорию.");
			}
			_pattern_ref.TitleLabel.text = _genre_title_txt;

			//books list
			if(i == 0)
			{ //recent category
				// Only the first genre is stored as the recent list.
				GeneratedRecentList = new List<string>(_genres[i].Books.ToArray());
			}
			for(int j = 0; j < _genres[i].Books.Count; ++j)
			{
				string _book_id = _genres[i].Books[j];
				RectTransform _book_pttern = HelpUI.DuplicateTF(_book_pattern_rtf);
				PressBookAnim _book_pattern_script = _book_pttern.gameObject.GetComponent<PressBookAnim>();
				// Cards are spaced 206 units apart, starting from the template's shifted position.
				_book_pttern.anchoredPosition += new Vector2(j * 206, 0);

				//ссылки на GO элементы
				RectTransform _updates_weekly_block = _book_pattern_script.UpdatesWeeklyBlockTF;
				RectTransform _finish_mark = _book_pattern_script.FinishMarkBlockTF;
				RectTransform _lock_block_vip = _book_pattern_script.LockVIPBlockTF;
				RectTransform _lock_block_free = _book_pattern_script.LockRegularBlockTF;
				RectTransform _new_block = _book_pattern_script.NewBlockTF;
				Text _progress_label = _book_pattern_script.ProgressLabel;
				Image _cover = _book_pattern_script.CoverImg;

				// The NewBookSoon id marks a placeholder card that has no book data.
				if(_book_id != "NewBookSoon")
				{
					//данные книги
					AvailableBookInfo _book_info = GC.ServerM.getBookInfoByID(_book_id);

					//new book flag and label
					_new_block.gameObject.SetActiveRecursively(_book_info.New);
					if(_book_info.New)
					{
						 _book_pattern_script.NewLabel.text = _new_label;
					}

					//label "updates weekly"
					if(_book_info.UpdateWeeklyDay != -1)
					{
						_book_pattern_script.UpdWeeklyLabel.text = _upd_label;
					}
					_updates_weekly_block.gameObject.SetActiveRecursively( _book_info.UpdateWeeklyDay != -1 );

					//finish label
					_finish_mark.gameObject.SetActiveRecursively( GC.DataC.IsBookFinished(_book_id) );

					//блокировки
					int _current_chapter_value = GC.DataC.GetCurrentChapterInBook(_book_id);
					int _available_chapters = _book_info.Profile.GetAvailableChaptersCount(_is_vip);
					int _candidate_lock = _book_info.Profile.GetAvailableChaptersCount(true);
					bool _need_to_add_temporary_delay = false;
					// The extra week applies when the reader is beyond the chapters open to them
					// and has reached every chapter open to VIP. Example: VIP 10, free 8, a free
					// reader on chapter 10 gets a date 7 days after the next update.
					if(_current_chapter_value > _available_chapters && _current_chapter_value >= _candidate_lock)
					{
						_need_to_add_temporary_delay = true;
					}

					// The lock appears only for weekly-updated books whose reader has reached the
					// chapters available to them; the VIP or free variant follows the
					// subscription.
					if(_book_info.UpdateWeeklyDay != -1 && _current_chapter_value >= _available_chapters)
					{
						_lock_block_vip.gameObject.SetActiveRecursively(_is_vip);
						_lock_block_free.gameObject.SetActiveRecursively(!_is_vip);

						//текст с временем
						DateTime _date = _book_info.Profile.GetNextUpdateDate(_is_vip);
						if(_need_to_add_temporary_delay)
						{
							_date = _date.AddDays(7);
						}
						string _gap_string = LocalizController.instance.GetLocalizedBookUpdateTimer(_date, false);
						Text _nearest_time_text_comp = HelpUI.ChildTxt(( _is_vip ? _lock_block_vip : _lock_block_free ), "Text");
						_nearest_time_text_comp.text = _gap_string;

						//сравнение
						if(_nearest_book == string.Empty || _date.Ticks < _nearest_date.Ticks)
						{
							_nearest_book = _book_id;
							_nearest_date = _date;
							_timer_text = _nearest_time_text_comp;

							// A date that has already passed shows a fixed short-wait text until
							// Update next refreshes it.
							if(_nearest_date.Ticks <= DateTime.Now.Ticks)
							{
								_timer_text.text = Localiz.Native("5 минут");
							}
						}
					}
					else
					{
						_lock_block_vip.gameObject.SetActive(false);
						_lock_block_free.gameObject.SetActive(false);
					}

					//прогресс
					string _progress_string = _current_chapter_value.ToString() + "/" + _candidate_lock.ToString();
					_progress_label.text = _progress_string;

					//обложка
					_cover.sprite = _book_info.PreviewInfo.GetPreviewCover();

					//открытие
					_book_pattern_script.SetOpenHandler(
					delegate()
					{
						OpenCurrentBook(_book_id);
					});

				}
				else
				{
					//fake book

					//border image replace
					Image _border = _book_pattern_script.BorderImg;
					_border.sprite = _new_book_soon_sprite;
					_progress_label.text = string.Empty;

					_new_block.gameObject.SetActive(false);
					_updates_weekly_block.gameObject.SetActive(false);
					_finish_mark.gameObject.SetActive(false);
					_lock_block_free.gameObject.SetActive(false);
					_lock_block_vip.gameObject.SetActive(false);
					_cover.gameObject.SetActive(false);

					_border.gameObject.SetActive(true);

					// Disabling the card script turns the placeholder into a static image.
					_book_pattern_script.enabled = false;
				}

			}

			// The book template is removed after cloning, so each row keeps only its real cards.
			Destroy(_book_pattern_rtf.gameObject);
		}

		//create timer

		if(_nearest_book != string.Empty)
		{
			TrackingBookTimer = new UINearestBookTimer();
			TrackingBookTimer.TxtComp = _timer_text;
			// First check is 300 seconds after the build; Update counts it down.
			TrackingBookTimer.CheckTimer = 5 * 60;
			TrackingBookTimer.UpdateTime = _nearest_date;
		}
		else
		{
			TrackingBookTimer = null;
		}

		//hide pattern
		GenreBlockRecent.gameObject.SetActive(false);


		GenresListWasBuilt = true;
		if(DelayedUIUpdateSubscription)
		{
			DelayedUIUpdateSubscription = false;
			UpdateSubscriptionState(ShopInfo.GetVIPSubscriptionState());
		}
	}

	/// <summary>
	/// Before the first build only the flag is set, and FillGenresList replays this with the
	/// current subscription state once the list exists.
	/// </summary>
	public void UpdateSubscriptionState(bool _state)
	{
		if(!GenresListWasBuilt)
		{
			DelayedUIUpdateSubscription = true;
			return;
		}
		UpdateTopBlockAccountType();
		SliderUI.Launch(!_state);
		FillGenresList(GC.ServerM.GetGenresList().ToArray());
		if(PreBookUI.isOpened())
		{
			PreBookUI.Reload();
		}
	}


	public void CloseVideoAdRewardWindow()
	{
		VideoAdRewardWindow.SetActive(false);
	}


	/// <summary>
	/// The book timer waits while a book is open; otherwise every CheckTimer seconds it compares
	/// the tracked date with local time. A positive difference refreshes the label and waits 5
	/// minutes, zero reloads data or waits for the book to close, and a negative one refreshes and
	/// rechecks after 2 minutes.
	/// </summary>
	public void Update()
	{
		if(TrackingBookTimer != null)
		{
			if(TrackingBookTimer.WaitingUserExitBook)
			{
				if(!GC.BookC.IsOpeningRightNow)
				{
					// CheckTimer is still at or below zero here, so the next frame runs the check
					// at once.
					TrackingBookTimer.WaitingUserExitBook = false;
				}
			}
			else
			{
				TrackingBookTimer.CheckTimer -= Time.deltaTime;
				if(TrackingBookTimer.CheckTimer <= 0)
				{
					int _diff = TimersController.Instance.GetLocalDiffInSeconds(TrackingBookTimer.UpdateTime.Ticks, false, true);
					if(_diff > 0)
					{
						if(TrackingBookTimer.TxtComp != null)
						{
							TrackingBookTimer.TxtComp.text = LocalizController.instance.GetLocalizedBookUpdateTimer(TrackingBookTimer.UpdateTime, false);
							Debug.Log("!!! lock timer text updated" + _diff);
						}

						TrackingBookTimer.CheckTimer = 5 * 60;
					}
					else if(_diff == 0)
					{
						if(GC.BookC.IsOpeningRightNow)
						{
							Debug.Log("!!! WaitingUserExitBook");
							TrackingBookTimer.WaitingUserExitBook = true;
						}
						else
						{
							GC.UpdateJSONInfo();
							TrackingBookTimer.CheckTimer = 5 * 60; 
						}
					}
					else
					{
						TrackingBookTimer.TxtComp.text = LocalizController.instance.GetLocalizedBookUpdateTimer(TrackingBookTimer.UpdateTime, false);
						TrackingBookTimer.CheckTimer = 2 * 60; 
					}
				}
			}
		}
	
		
		// Escape is read on key release, once per press.
		if(Input.GetKeyUp(KeyCode.Escape))
		{
			EscapeHandler();
		}
	}



	/// <summary>
	/// After a book closes the rows are rebuilt to show new progress; while the timer waits for the
	/// book to close it returns early, because a rebuild would replace that waiting timer.
	/// </summary>
	public void OpenMainScreen(bool _after_closing_book = false)
	{
		TopBlockGO.SetActive(true);
		MainScreen.SetActive(true);

		UpdateTopBlockCurrencies();

		if(_after_closing_book && TrackingBookTimer != null && TrackingBookTimer.WaitingUserExitBook)
		{
			return;
		}

		if(_after_closing_book)
		{

			ServerGenreData[] _genres_list = GC.ServerM.GetGenresList().ToArray();
			FillGenresList(_genres_list);
		}
	}

	public void UpdateTopBlockCurrencies()
	{
		// Index 0 shows keys and index 1 diamonds; the array needs at least two entries.
		CurrenciesValue[0].text = GC.DataC.Keys.ToString();
		CurrenciesValue[1].text = GC.DataC.Diamonds.ToString();
	}

	public void HideMainScreen()
	{
		TopBlockGO.SetActive(false);
		MainScreen.SetActive(false);
	}


	/// <summary>
	/// The shop opens only after a successful connection check; otherwise an information window
	/// asks for a connection.
	/// </summary>
	public void OpenShopScreen(bool _diamonds)
	{
		GameController.instance.ExternalC.LightCheckInternetWrapper(
		delegate{
			GC.DataC.Data.Stats.LastShopOpeningWasFromMenu = true;
			ShopUI.Open(_diamonds);

		},
		delegate{
			GameController.instance.MenuUI.OpenInformationWindow(Localiz.Native("Для выполнения этого действия требуется интернет-соединение. Если оно активно - пожалуйста, подождите немного или перезапустите игру."));
		}, true);
	}

	public void OpenShopScreenFromStory(bool _diamonds)
	{
		GC.DataC.Data.Stats.LastShopOpeningWasFromMenu = false;
		ShopUI.Open(_diamonds);
	}

	public void OpenSettingsScreen()
	{
		SoundC.Play(GameSoundE.M_DefaultClick);
		SettingsUI.Open();
	}

	public void CloseShopScreen()
	{
		ShopUI.Close();
	}

	public void OpenCurrentBook(string _id)
	{
		AvailableBookInfo _book_info = GameController.instance.ServerM.getBookInfoByID(_id);
		if(_book_info.IsReadyForThisClientVersion)
		{
			SoundC.Play(GameSoundE.M_OpenPreBookWindowClick);
			PreBookUI.Open(_id, false);
		}
		else
		{
			ShowOutdatedClientVersion();
		}
	}

	public void ShowOutdatedClientVersion()
	{
		OpenInformationWindow(Localiz.Native("Для запуска этой истории требуется последняя версия игры. Пожалуйста, обновите игру!"));
	}

	/// <summary>
	/// The cover comes from the book's preview info, so the id must be known to the server manager.
	/// </summary>
	public void ShowLoadingScreen(string _uid)
	{
		LoadingScreenIsOpened = true;
		LoadingScreen.SetActiveRecursively(true);
		LoadingScreen.transform.Find("Cover").gameObject.GetComponent<Image>().sprite = GC.ServerM.getBookInfoByID(_uid).PreviewInfo.GetPreviewCover();
	}

	/// <summary>
	/// The localized format string receives the percent as its first argument; 45 gives a fill of
	/// 0.45.
	/// </summary>
	public void SetLoadinScreenProgress(int _percent)
	{
		//Loading
		LoadingScreenText.text = string.Format(Localiz.G("LoadingProgress"), _percent);
		LoadingScreenFillLine.fillAmount = _percent / 100.0f;
	}
	
	/// <summary>
	/// The pending callback runs once after the screen is hidden, then is cleared.
	/// </summary>
	public void HideLoadingScreen()
	{
		LoadingScreenIsOpened = false;
		LoadingScreen.SetActiveRecursively(false);
		//waiting for additional func?
		if(FuncWaitingForLoadingFinish != null)
		{
			FuncWaitingForLoadingFinish();
			FuncWaitingForLoadingFinish = null;
		}
	}

	public bool isLoadingScreenOpened()
	{
		return LoadingScreenIsOpened;
	}

	public void SetEndLoadingFunc(Action _handler)
	{
		FuncWaitingForLoadingFinish = _handler;
	}


	public void OpenVIPPanelFromProfileButton()
	{
		// Only free players open the VIP panel from this button; subscribers get no reaction.
		if(ShopInfo.GetVIPSubscriptionState() == false)
		{
			SoundC.Play(GameSoundE.M_DefaultClick);
			VIPUI.Open(EVIPWindowReferer.MainScreen);
		}
	}


	public void OpenVKPage()
	{
		Application.OpenURL("https://vk.com/example_page");
	}

	public void OpenFBPage()
	{
		Application.OpenURL("https://www.facebook.com/ExamplePage");
	}


	/************** ESCAPE **************/
	public void EscapeHandler()
	{
		if( !isLoadingScreenOpened( ) && !GameLoadingUI.isOpened( ) && !SponsorUI.isOpened( ) && !LockEscapeHandlerState )
		{
			if(VIPUI.isOpened())
			{
				VIPUI.Close();
				return;
			}

			if(ShopUI.isOpened())
			{
				ShopUI.Close();
				return;		
			}

			if(SettingsUI.isOpened())
			{
				SettingsUI.Close();
				return;
			}

			if(GC.BookC.IsOpeningRightNow)
			{
				// A book can block Escape on its own, for example while it shows its own dialog.
				if(GC.BookC.GetLockEscapeHandlerState())
				{
					return;
				}
				GC.BookC.CloseBook(true);
				return;
			}

			if(PreBookUI.isOpened())
			{
				PreBookUI.Close();
				return;
			}
			
			OpenAskWindow(Localiz.Native("Вы действительно хотите выйти из игры?"), delegate(bool result) {
				if(result)
				{
					Application.Quit();
					Debug.Log("quit!");
				}
			});		
		}
	}

}


public static class HelpUI
{
	/// <summary>
	/// Setting parent keeps world position, so local position and scale are copied back from the
	/// template to make the clone match it under the same parent.
	/// </summary>
	public static RectTransform DuplicateTF(this RectTransform _pattern_tf)
	{
		RectTransform _instance = GameObject.Instantiate(_pattern_tf.gameObject).GetComponent<RectTransform>();
		_instance.parent = _pattern_tf.parent;
		_instance.localPosition = _pattern_tf.localPosition;
		_instance.localScale = _pattern_tf.localScale;
		
		return _instance;
	}
	
	/// <summary>
	/// A null new parent places the clone under the template's own parent.
	/// </summary>
	public static Transform DuplicateTFtoNewParent(Transform _pattern_tf, Transform _new_parent = null)
	{
		Transform _instance = GameObject.Instantiate(_pattern_tf.gameObject).GetComponent<Transform>();
		_instance.parent = _new_parent != null ? _new_parent : _pattern_tf.parent;
		_instance.localPosition = _pattern_tf.localPosition;
		_instance.localScale = _pattern_tf.localScale;
		
		return _instance;
	}
	
	public static RectTransform DuplicateTFtoNewParent(RectTransform _pattern_tf, Transform _new_parent = null)
	{
		RectTransform _instance = GameObject.Instantiate(_pattern_tf.gameObject).GetComponent<RectTransform>();
		_instance.parent = _new_parent != null ? _new_parent : _pattern_tf.parent;
		_instance.localPosition = _pattern_tf.localPosition;
		_instance.localScale = _pattern_tf.localScale;
		
		return _instance;
	}

	/// <summary>
	/// Find returns null for a missing child, so a wrong name throws when .gameObject is read; the
	/// same holds for ChildRTF and ChildImg.
	/// </summary>
	public static Text ChildTxt(this Transform _tf, string _name)
	{
		return _tf.Find(_name).gameObject.GetComponent<Text>();
	}

	public static RectTransform ChildRTF(this Transform _tf, string _name)
	{
		return _tf.Find(_name).gameObject.GetComponent<RectTransform>();
	}

	public static RectTransform RTF(this Transform _tf)
	{
		return _tf.gameObject.GetComponent<RectTransform>();
	}

	public static Image ChildImg(this Transform _tf, string _name)
	{
		return _tf.Find(_name).gameObject.GetComponent<Image>();
	}
	
	/// <summary>
	/// Changes only the local y and keeps x and z; SetX does the same for x.
	/// </summary>
	public static void SetY(RectTransform _tf, float _y)
	{
		Vector3 _pos = _tf.localPosition;
		_pos.y = _y;
		_tf.localPosition = _pos;
	}

	public static void SetX(RectTransform _tf, float _x)
	{
		Vector3 _pos = _tf.localPosition;
		_pos.x = _x;
		_tf.localPosition = _pos;
	}
}
