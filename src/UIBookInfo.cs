/*
 * Runs the reading screen of a book inside a Unity scene. Init resolves the child objects by fixed
 * names, loads per-book sprites and fonts from the UI asset bundle, fits the layout to the screen
 * aspect and wires the click handlers. During reading, ShowDialogueFragment and BuildDialogEntries
 * fill the main hero, second speaker, narrator and choice blocks, after an optional slide-in
 * animation, and PlayText types the text out in a coroutine. Name entry, look selection, resource
 * purchase and chapter end windows share the WindowsAndNotifications root and set or clear the
 * escape-lock flag. Update drives the background parallax, the fade divider, the notification and
 * resource popup timers, and the wait after a location change.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using System.Linq;
using System.Text.RegularExpressions;

public class UIBookInfo : MonoBehaviour
{ 
    /// <summary>
    /// The integer values double as indexes into UIBookButtonSpritesData.States.
    /// GetChoiceSpriteState subtracts one for every book except Paradise_1, because those books
    /// load no "blocked" sprite, so Idle maps to index 0 there.
    /// </summary>
    public         enum ESpriteState
    {
        Blocked = 0,
        Idle,
        Pressed,
        Released
    }

    /// <summary>
    /// -1 outside look selection, 0 while hair is being picked and 1 while clothes are being
    /// picked. ChooseLookWithN, BuildCharacterSpritesList, GetClothesNames and FillChPentagon all
    /// branch on this value.
    /// </summary>
    private int ChooseLookMode = -1;

    public Transform RootTF;
    /// <summary>
    /// Rebuilt by InitUISprites. Index 0 is the keys text and index 1 the premium text, then one
    /// text per remaining book currency in list order. When karma is active, its value text is
    /// appended as the last entry.
    /// </summary>
    public List<UnityEngine.UI.Text> CurrenciesValues;
    /// <summary>
    /// One popup sprite per currency after the first two, karma included.
    /// ShowIncreaseResourcesBlock indexes this array directly with its _res_id.
    /// </summary>
    public Sprite[] IncrResPlateSprites;

    public UIBookButtonSpritesData BlockedChoiceFrame;
    public UIBookButtonSpritesData PremiumChoiceFrame;
    public UIBookButtonSpritesData RegularChoice;
    /// <summary>
    /// Button sprite sets for the extra currencies, with the karma currency left out.
    /// GetChoiceSpriteState reads entry _type - 1 and falls back to RegularChoice when that index
    /// is past the end.
    /// </summary>
    public UIBookButtonSpritesData[] CurrenciesChoices;

    public UIBookButtonSpritesData PremiumChoice;
    public UIBookButtonSpritesData KeyChoice;

    /// <summary>
    /// Five plates loaded in the order red, green, purple, yellow, blue. ShowDialogueFragment
    /// indexes the array with the integer value of the emotion, so only values 0 to 4 have a plate.
    /// </summary>
    public Sprite[] EmotionHexagons;

    /// <summary>
    /// Set in InitTransformsVariables. When true, BuildDialogEntries paints the label of every
    /// blocked choice line with BlockedChoiceTextColor.
    /// </summary>
    public bool OverrridedBlockedChoiceTextColor = false;
    public Color BlockedChoiceTextColor;

    //////////////////////////////////////////////////////////////////////////
    [SerializeField] private BookController           DC;
    [SerializeField] private BundlesController        BC;
    /// <summary>
    /// Selects the bundle folder "Assets/Bundles/&lt;BookID&gt;/BaseResources/UI/Root" for every
    /// sprite and font path. It also switches the Paradise_1 and Kondotieri_1 book-specific
    /// branches.
    /// </summary>
    private string BookID;

    //windows
    private Transform WindowsRoot;

    private Transform EndChapterWindowTF;
    private Transform BuyResWindowTF;
    private Transform SmallWindowTF;
    private Transform NotificationTF;
    private Transform TypeYourNameTF;

    private Transform ChooseYourLookTF;
    /// <summary>
    /// The three variant roots named "1Variant" to "3Variant". ChooseLookWithN rescales them to
    /// mark the selection, and ShowChooseYourLook refills their Character children.
    /// </summary>
    private List<Transform> ChooseLookPentagons;

    private Transform MainHeroBlockTF;
    private Transform MainHeroTextBlockTF;
    private Transform MainHeroChoiceBlockTF;
    private Transform MainCharacterRoot;
    private Transform MainCharacterSpriteRoot;
    private Image     MainCharacterEmHex;
    private Transform ChoiceTimerBlock;
    private Text      ChoiceTimerValueLabel;
    private Text      MainHeroSimpleTextLabel;
    private Text      MainHeroChoiceTextLabel;
    private Text      MainHeroNameLabel;
    /// <summary>
    /// Index 0, 1 or 2 holds the background for 2, 3 or 4 choice lines. BuildDialogEntries
    /// activates only index count - 2, so any other count shows none of them.
    /// </summary>
    private GameObject[] ChoicesBackgrounds;
    private RectTransform ChoiceEntryPattern;
    private RectTransform SecondChoiceEntryPattern;
    /// <summary>
    /// Vertical gap between PatternLine1 and PatternLine2, used as the spacing for each generated
    /// choice line. For example, with y values 0 and -60 the gap is 60, and line i sits 60 * i
    /// below the first line.
    /// </summary>
    private float ChoiceLineOffset;

    private Transform SecondHeroBlockTF;
    private Transform SecondCharacterRoot;
    private Transform SecondCharacterSpriteRoot;
    private Image     SecondCharacterEmHex;
    private Text      SecondHeroNameLabel;
    private Text      SecondHeroTextLabel;

    private Transform TellerBlockTF;
    private Text      TellerTextLabel;

    private Image LocationImage;
    private RectTransform LocationRTF;

    private Transform ConsequencesBlock;
    private RectTransform IncreaseResBlockPattern;

    /// <summary>
    /// Resource popups that are currently on screen, each with its own countdown. A new popup is
    /// stacked 40 units higher for each popup already in the list.
    /// </summary>
    List<IncreaseResEvent> IncResEvents;

    private GameObject ContinueHandlerWrapper;

    /// <summary>
    /// Read from the first layer under the second character's sprite root, before AdaptToScreen
    /// runs. FillChPentagon uses this position and scale as the template for every layer it
    /// creates.
    /// </summary>
    private Vector3 ChStansartLP;
    private Vector3 ChStansartLS;

    /// <summary>
    /// Holds the choice lines currently on screen and is null when there are none. Every pointer
    /// callback on a line checks for null, because ClearDialogEntries can clear it while events are
    /// still queued.
    /// </summary>
    private ChoiceUIData ChoiceUIStruct;

    /// <summary>
    /// Set only when the book meta names a karma currency. It makes UpdateKarmaState do work and
    /// removes the last currency from the choice button sets.
    /// </summary>
    private bool KarmaActive = false;
    public KarmaUIInfo KarmaInfo;

    //5 angle animation
    Vector3 Main5AngleLP;
    /// <summary>
    /// Rest positions and scales of both pentagon roots, read after AdaptToScreen has scaled them.
    /// The slide-in animation in ShowDialogueFragment eases back to exactly these values.
    /// </summary>
    Vector3 Sec5AngleLP;
    Vector3 Main5AngleLS;
    Vector3 Sec5AngleLS;

    /// <summary>
    /// Zero-based variant indexes (0 to 2) picked in the look windows. Sprite names add one, so
    /// index 0 gives "Hair1" or "Standart1".
    /// </summary>
    int LookChoosedHair;
    int LookChoosedClothes;

    //floating location
    bool FirstLocationChanginInBook;
    /// <summary>
    /// Set to 1.5 seconds when the location changes during reading and counted down in Update.
    /// While it is positive, new fragments and choice blocks are postponed by that remaining time
    /// plus 0.1 seconds.
    /// </summary>
    float ChangeLocationTimer;
    /// <summary>
    /// The postponed build action, kept so that SkipChangeLocationWaiting can stop the delay
    /// coroutine and run the action at once.
    /// </summary>
    Action ChangeLocationWaitingAct;
    Coroutine ChangeLocationWaitingCor;

    /// <summary>
    /// Handles of the typing and slide-in coroutines, stopped before a new run starts so that two
    /// animations never write to the same label or transform.
    /// </summary>
    Coroutine CurrentTextType;
    Coroutine BuildDialogFragCoroutine;
    /// <summary>
    /// Actions that jump straight to the final state of the slide-in or the typing.
    /// CheckFinalizationBuildingDialogFrag calls them when a tap cuts the animation short.
    /// </summary>
    Action FinalizeBuildingDialogFrag;
    Action FinalizeTextTyping;

    /// <summary>
    /// True while the matching animation may still be cut short. PlayText clears its flag a few
    /// characters before the end.
    /// </summary>
    bool WhildeBuildingDialogFrag;
    bool WhildeTypeingText;

    /// <summary>
    /// Atlas name of the last speaker. The slide-in animation plays only when the speaker differs
    /// from this value.
    /// </summary>
    string CurChID;

    //dyn loc
    Vector2 DL_BasePos;
    /// <summary>
    /// Parallax state. DL_BasePos is the rest position, DL_OffsetSize the travel range,
    /// DL_BaseOffsetCur eases toward DL_BaseOffsetReach (-1 or 1 depending on the speaker's side),
    /// and DL_AccelOffset smooths the device tilt.
    /// </summary>
    Vector2 DL_OffsetSize;
    Vector2 DL_BaseOffsetCur;
    Vector2 DL_BaseOffsetReach;
    Vector2 DL_AccelOffset;

    /// <summary>
    /// Only gates the parallax update in Update. Show, Hide and Init set it.
    /// </summary>
    public bool BookIsOpened = false;

    /// <summary>
    /// One-shot flag. The next non-choice fragment consumes it and gets the reputation notice
    /// prepended to its text.
    /// </summary>
    public bool ApplyKarmaNoticeToNextDialogFrag = false;

    /// <summary>
    /// Chosen by the caller of Init. When true, the top plates are picked by karma presence and
    /// InitStandartizedUI reskins the whole screen from the book bundle.
    /// </summary>
    public bool StandartizedUI = false;

    //Escape behaviour overrrider
    bool LockEscapeHandlerState;

    /// <summary>
    /// Must be called before any other member is used. InitTransformsVariables fills the Transform
    /// fields that ImproveEndChapterWindow, InitUISprites and LocalizLabelsInsideBook then
    /// dereference. InitUISprites also wires the handlers, so it has to follow
    /// ImproveEndChapterWindow, which renames the button those handlers look up.
    /// </summary>
    public void Init(string _book_id, BookController _dc, bool _standartized_ui)
    {
        BookIsOpened = true;
        StandartizedUI = _standartized_ui;

        BookID = _book_id;
        DC = _dc;
        BC = DC.BC;

        FirstLocationChanginInBook = true;

        LookChoosedHair = 0;
        LookChoosedClothes = 0;

        // The divider reference is still null on first open, so this call only clears the escape
        // lock here.
        HideSubchapterDivider();

        RootTF = transform;
        // Activates the whole hierarchy so that every block starts visible, before the later steps
        // hide the windows, the popup pattern and the warning block one by one.
        RootTF.gameObject.SetActiveRecursively(true);

        InitTransformsVariables();
        ImproveEndChapterWindow();

        InitUISprites();

        LocalizLabelsInsideBook();

        // The popup pattern stays hidden and is only used as a source for DuplicateTF copies in
        // ShowIncreaseResourcesBlock.
        IncreaseResBlockPattern.gameObject.SetActive(false);

        HideConsequencesBlock();
        // Runs last, so it reads the background size after AdaptToScreen may already have enlarged
        // it.
        InitDynamicLocation();
    }

    /// <summary>
    /// Resolves every block by fixed child names, chaining Find calls. A missing name returns null
    /// and the next call in the chain throws, so the prefab layout must keep these exact names.
    /// </summary>
    public void InitTransformsVariables()
    {
        // The cover canvas is removed with Destroy, which takes effect at the end of the frame.
        if (RootTF.Find("CoverCanvas") != null)
        {
            Destroy(RootTF.Find("CoverCanvas").gameObject);
        }
        Transform topTF = RootTF.Find("TopAndCharacter").Find("Root");
        Transform TopBlockTF = topTF.Find("TopBlock");

        Transform DialogBlockTF = RootTF.Find("TextAndChoices").Find("Root");

        LocationImage = topTF.Find("LocationBackground").gameObject.GetComponent<Image>();

        ConsequencesBlock = TopBlockTF.Find("WarningBlock");

        IncreaseResBlockPattern = TopBlockTF.Find("IncreaseResources").gameObject.GetComponent<RectTransform>();

        IncResEvents = new List<IncreaseResEvent>();

        MainHeroBlockTF = DialogBlockTF.Find("MainHeroBlock");
        MainHeroTextBlockTF = MainHeroBlockTF.Find("TextBlock");
        MainHeroChoiceBlockTF = MainHeroBlockTF.Find("ChoiceBlock");

        ChoiceTimerBlock = MainHeroChoiceBlockTF.Find("TimerBlock");
        ChoiceTimerValueLabel = ChoiceTimerBlock.GetChild(0).GetChild(0).gameObject.GetComponent<Text>();

        MainHeroSimpleTextLabel = MainHeroTextBlockTF.Find("Text").gameObject.GetComponent<Text>();
        MainHeroChoiceTextLabel = MainHeroChoiceBlockTF.Find("Text").gameObject.GetComponent<Text>();
        MainHeroNameLabel = MainHeroBlockTF.Find("CharacterNameBlock").Find("Name").gameObject.GetComponent<Text>();

        ContinueHandlerWrapper = topTF.Find("ContinueHandlerWrapper").gameObject;
        // Fixes the full-screen tap area that calls DC.Continue() to 515 by 850 units.
        ContinueHandlerWrapper.transform.RTF().sizeDelta = new Vector2(515, 850);

        ChoiceEntryPattern = MainHeroChoiceBlockTF.Find("PatternLine1").gameObject.GetComponent<RectTransform>();
        SecondChoiceEntryPattern = MainHeroChoiceBlockTF.Find("PatternLine2").gameObject.GetComponent<RectTransform>();

        ChoicesBackgrounds = new GameObject[3];
        ChoicesBackgrounds[0] = MainHeroChoiceBlockTF.Find("ChoiceWith2Lines").gameObject;
        ChoicesBackgrounds[1] = MainHeroChoiceBlockTF.Find("ChoiceWith3Lines").gameObject;
        ChoicesBackgrounds[2] = MainHeroChoiceBlockTF.Find("ChoiceWith4Lines").gameObject;

        // The spacing is measured before any line is cloned, so it depends only on the two pattern
        // lines as laid out in the prefab.
        ChoiceLineOffset = ChoiceEntryPattern.localPosition.y - SecondChoiceEntryPattern.localPosition.y;

        SecondHeroBlockTF = DialogBlockTF.Find("SecondRoleBlock");
        SecondHeroNameLabel = SecondHeroBlockTF.Find("CharacterNameBlock").Find("Name").gameObject.GetComponent<Text>();
        SecondHeroTextLabel = SecondHeroBlockTF.Find("Text").gameObject.GetComponent<Text>();

        TellerBlockTF = DialogBlockTF.Find("TellerBlock");
        TellerTextLabel = TellerBlockTF.Find("Text").gameObject.GetComponent<Text>();

        MainCharacterRoot = topTF.Find("MainHeroRolBlock");
        Transform m5A = MainCharacterRoot.Find("5Agnle");
        MainCharacterSpriteRoot = m5A.Find("Character");
        MainCharacterEmHex = m5A.Find("Emotion5Angle").gameObject.GetComponent<Image>();

        SecondCharacterRoot = topTF.Find("SecondRoleBlock");
        Transform s5A = SecondCharacterRoot.Find("5Agnle");
        SecondCharacterSpriteRoot = s5A.Find("Character");
        SecondCharacterEmHex = s5A.Find("Emotion5Angle").gameObject.GetComponent<Image>();

        WindowsRoot = RootTF.Find("TextAndChoices").Find("WindowsAndNotifications");

        // Grey text for blocked choices: a fixed color for Kondotieri_1, another fixed color for
        // standardized books, and no override otherwise.
        if ( BookID == "Kondotieri_1" )
        {
            OverrridedBlockedChoiceTextColor = true;
            BlockedChoiceTextColor = new Color32(108, 108, 108, 255);
        }
        else if ( StandartizedUI )
        {
            OverrridedBlockedChoiceTextColor = true;
            BlockedChoiceTextColor = new Color32(153, 146, 132, 255);
        }
        else
        {
            OverrridedBlockedChoiceTextColor = false;
        }

        // Requires at least one layer child under SecondCharacterSpriteRoot in the prefab.
        // FillChPentagon later replaces those children but keeps reusing these values.
        ChStansartLP = SecondCharacterSpriteRoot.GetChild(0).localPosition;
        ChStansartLS = SecondCharacterSpriteRoot.GetChild(0).localScale;

        // Runs before the rest transforms of the pentagons are read, so the slide-in animation
        // targets the adapted scale.
        AdaptToScreen();

        Main5AngleLP = m5A.localPosition;
        Sec5AngleLP = s5A.localPosition;
        Main5AngleLS = m5A.localScale;
        Sec5AngleLS = s5A.localScale;

        // The window fields stay null when WindowsAndNotifications is missing. AssignHandlers and
        // ImproveEndChapterWindow use these fields without a null check.
        if ( WindowsRoot != null )
        {
            EndChapterWindowTF = WindowsRoot.Find("EndChapterWindow");
            BuyResWindowTF = WindowsRoot.Find("BuyResWindow");
            SmallWindowTF = WindowsRoot.Find("SmallWindow");
            NotificationTF = WindowsRoot.Find("Notification");
            TypeYourNameTF = WindowsRoot.Find("TypeYourName");

            ChooseYourLookTF = WindowsRoot.Find("ChooseYourLook");
            ChooseLookPentagons = new List<Transform>();
            for ( int i = 0; i < 3; i++ )
            {
                // Children are looked up as "1Variant", "2Variant" and "3Variant", so
                // ChooseLookPentagons[n] matches the look index n that ChooseLookWithN receives.
                ChooseLookPentagons.Add(ChooseYourLookTF.Find((i + 1) + "Variant"));
            }

            HideAllWindows();
        }
    }

    /// <summary>
    /// Loads every per-book sprite from the UI bundle by path and builds the currency text list,
    /// the choice button sprite sets, the popup sprites and the emotion plates, then wires the
    /// handlers. The currency list drops its first two entries, which are the key and premium
    /// currencies; those are served by KeyChoice, PremiumChoice and the two fixed CurrenciesValues
    /// entries.
    /// </summary>
    public void InitUISprites()
    {
        AssetBundle _bundle               = BC.GetUIBundle();
        string      _bundle_root          = "Assets/Bundles/" + BookID + "/BaseResources/UI/Root";
        List<string> _currencies           = new List<string>(GetBookCurrencies());
        // RemoveRange throws ArgumentException when the meta lists fewer than two currencies.
        _currencies.RemoveRange(0, 2);

        Transform DynamicRootTF   = RootTF.Find("TopAndCharacter").Find("Root");
        Transform DynamicTopBlock = DynamicRootTF.Find("TopBlock");

        Transform PremiumResPlateTF   = DynamicTopBlock.Find("PremiumResPlate");
        Transform CommonResPlateTF    = DynamicTopBlock.Find("ResourcesPlate");

        // Sprite state suffixes in ESpriteState order. Every book except Paradise_1 drops
        // "blocked" further down, so their sprite sets hold three sprites.
        List<string> _states = new List<string> { "blocked", "idle", "pressed", "released" };

        // Keys and premium always take indexes 0 and 1, and every other currency text is placed
        // after them.
        CurrenciesValues = new List<Text> { PremiumResPlateTF.Find("res_keys").gameObject.GetComponent<Text>(), PremiumResPlateTF.Find("res_premium").gameObject.GetComponent<Text>() };
        if ( StandartizedUI )
        {
            Transform _top_blockTF      = DynamicTopBlock;

            string    _karma_curr_name_ = BC.Meta.KarmaCurrency;
            // Karma counts as enabled when the meta name is non-empty and not "-". AdaptToScreen
            // repeats the same test to pick the same plate.
            bool      _karma_active_    = !string.IsNullOrEmpty(_karma_curr_name_) && _karma_curr_name_ != "-";

            // Each layout keeps only one of the two plate variants in the prefab. Type2 is kept
            // when karma is active.
            if ( _karma_active_ )
            {
                Destroy(_top_blockTF.Find("ResourcesPlateType1").gameObject);
                CommonResPlateTF = _top_blockTF.Find("ResourcesPlateType2");
            }
            else
            {
                Destroy(_top_blockTF.Find("ResourcesPlateType2").gameObject);
                CommonResPlateTF = _top_blockTF.Find("ResourcesPlateType1");
            }

            // Highest currency index placed on the plate. With karma active, the last currency is
            // left off because it is shown on the karma dial. For example, ["gold", "karma"] gives
            // 2 - 2 = 0, and ["gold", "silver"] without karma gives 1. With no currencies the
            // result is below 0 and the loop does not run.
            var               _max_res_type = _currencies.Count - (_karma_active_ ? 2 : 1);
            RectTransform     _RES_TEMPLATE = CommonResPlateTF.ChildRTF("res_template");

            // Runs from the highest index down and always inserts at index 2, so the texts end up
            // in ascending currency order. Each copy is shifted left by i template widths: with
            // width 100, currency 2 sits 200 units left of the template.
            for ( int i = _max_res_type; i >= 0; i-- )
            {
                string      _curr = _currencies[i];
                string      _pt   = _bundle_root + "/Others/RecourcesPlates/resources_" + _curr + "_plate.png";

                // Index 0 reuses the template itself, so no extra copy is left behind.
                RectTransform _cur_tf = i == 0 ? _RES_TEMPLATE : _RES_TEMPLATE.DuplicateTF();
                _cur_tf.anchoredPosition = _cur_tf.anchoredPosition - new Vector2(_RES_TEMPLATE.sizeDelta.x * i, 0);
                _cur_tf.gameObject.GetComponent<Image>().sprite = _bundle.LoadAsset<Sprite>(_pt);
                CurrenciesValues.Insert(2, _cur_tf.ChildTxt("value"));
            }

            // The template would otherwise stay on screen with its prefab sprite when the book has
            // no extra currencies.
            if ( _currencies.Count == 0 )
            {
                Destroy(_RES_TEMPLATE.gameObject);
            }

            if ( _karma_active_ )
            {
                KarmaActive = true;
                KarmaInfo = new KarmaUIInfo();
                // Builds the flow variable name by upper-casing the first letter: "karma" becomes
                // "Currency.Karma".
                KarmaInfo.KarmaVariable = "Currency." + ( _karma_curr_name_.Substring(0, 1).ToUpper() + _karma_curr_name_.Substring(1, _karma_curr_name_.Length - 1) );
                KarmaInfo.KarmaImg = CommonResPlateTF.ChildImg("dynamic");
                KarmaInfo.GoodBorder = BC.Meta.KarmaGoodBorder;
                KarmaInfo.BadBorder = BC.Meta.KarmaBadBorder;
                KarmaInfo.TopLimit = BC.Meta.KarmaTopLimit;

                // Order bad, normal, good matches the state index 0, 1, 2 computed in
                // UpdateKarmaState.
                KarmaInfo.States = new Sprite[]
                {
                  _bundle.LoadAsset<Sprite>(_bundle_root + "/Others/RecourcesPlates/" + _karma_curr_name_.ToLower() + "/dynamic_bad.png"),
                  _bundle.LoadAsset<Sprite>(_bundle_root + "/Others/RecourcesPlates/" + _karma_curr_name_.ToLower() + "/dynamic_normal.png"),
                  _bundle.LoadAsset<Sprite>(_bundle_root + "/Others/RecourcesPlates/" + _karma_curr_name_.ToLower() + "/dynamic_good.png")
                };

                // The karma value text comes after all currency texts, so it is the last entry of
                // CurrenciesValues.
                CurrenciesValues.Add(CommonResPlateTF.Find("dynamic").ChildTxt("value")); //KarmaValue
                Debug.Log("!!  KarmaInfo.KarmaVariable = " + KarmaInfo.KarmaVariable);
            }
        }
        else
        {
            // Non-standardized plates hold one text per currency, named "res_" plus the currency
            // name.
            for ( int i = 0; i < _currencies.Count; i++ )
            {
                CurrenciesValues.Add(CommonResPlateTF.Find("res_" + _currencies[i]).gameObject.GetComponent<Text>());
            }
        }

        // Only Paradise_1 loads the "blocked" state. GetChoiceSpriteState shifts indexes down by
        // one to match.
        if ( BookID != "Paradise_1" )
        {
            _states.RemoveAt(0);
        }

        // Loads one sprite per remaining state from
        // ".../Choice/ChoiceButtons/<name>/btn_<state>.png". For "premium" on a book other than
        // Paradise_1 this gives the idle, pressed and released sprites at indexes 0 to 2.
        Func<string, Sprite[]> AssignSpriteStatesByCurrencyName = delegate (string _cur_name)
                                                                  {
                                                                  List<Sprite> rl = new List<Sprite>();

                                                                  for ( int i = 0; i < _states.Count; i++ )
                                                                  {
                                                                  string _path = _bundle_root + "/Choice/ChoiceButtons/" + _cur_name + "/btn_" + _states[i] + ".png";
                                                                  rl.Add(_bundle.LoadAsset<Sprite>(_path));

                                                                  }

                                                                  return rl.ToArray();
                                                                  };

        RegularChoice = new UIBookButtonSpritesData();
        PremiumChoice = new UIBookButtonSpritesData();
        KeyChoice = new UIBookButtonSpritesData();

        RegularChoice.States = AssignSpriteStatesByCurrencyName("default");
        PremiumChoice.States = AssignSpriteStatesByCurrencyName("premium");
        KeyChoice.States = AssignSpriteStatesByCurrencyName("keys");

        List<UIBookButtonSpritesData> CCRL = new List<UIBookButtonSpritesData>();
        // One sprite set per extra currency. With karma active the last currency, which is the
        // karma one, gets no button set.
        for ( int i = 0; i < ( !KarmaActive ? _currencies.Count : _currencies.Count - 1 ); i++ )
        {
            UIBookButtonSpritesData _cro = new UIBookButtonSpritesData();
            _cro.States = AssignSpriteStatesByCurrencyName(_currencies[i]);
            CCRL.Add(_cro);
        }

        CurrenciesChoices = CCRL.ToArray();

        // Paradise_1 marks blocked choices with its blocked button sprite instead, so it gets no
        // blocked frame.
        if ( BookID != "Paradise_1" )
        {
            List<Sprite> _rl = new List<Sprite>();

            for ( int i = 0; i < _states.Count; i++ )
            {
                string _path = _bundle_root + "/Choice/Frames/blocked_choice_frame_" + _states[i] + ".png";
                _rl.Add(_bundle.LoadAsset<Sprite>(_path));
            }

            BlockedChoiceFrame = new UIBookButtonSpritesData();
            BlockedChoiceFrame.States = _rl.ToArray();
        }

        // Only Kondotieri_1 draws a separate frame around premium choices. BuildDialogEntries
        // reads its first state.
        if ( BookID == "Kondotieri_1" )
        {
            List<Sprite> _rl = new List<Sprite>();

            for ( int i = 0; i < _states.Count; i++ )
            {
                string _path = _bundle_root + "/Choice/Frames/premium_choice_frame_" + _states[i] + ".png";
                _rl.Add(_bundle.LoadAsset<Sprite>(_path));
            }

            PremiumChoiceFrame = new UIBookButtonSpritesData();
            PremiumChoiceFrame.States = _rl.ToArray();
        }

        List<Sprite> IRPS = new List<Sprite>();

        // Unlike the button sets, this array includes the karma currency, so _res_id follows the
        // full trimmed currency list.
        for ( int i = 0; i < _currencies.Count; i++ )
        {
            IRPS.Add(_bundle.LoadAsset<Sprite>(_bundle_root + "/Others/ChangingResourcesPopups/changing_" + _currencies[i] + "_popup.png"));
        }

        IncrResPlateSprites = IRPS.ToArray();

        List<Sprite> _hexagons = new List<Sprite>();
        // The position of each color fixes which emotion value maps to which plate.
        string[]     _evc = { "red", "green", "purple", "yellow", "blue" };

        for ( int k = 0; k < _evc.Length; k++ )
        {
            _hexagons.Add(_bundle.LoadAsset<Sprite>(_bundle_root + "/CharacterPlates/" + _evc[k] + "_character_plate.png"));
        }

        EmotionHexagons = _hexagons.ToArray();

        // Indexes 0, 1 and 2 become the idle, pressed and released sprites of the home button in
        // AssignHandlers.
        Sprite[] _hm_btn_states_sprites = new Sprite[3];
        _hm_btn_states_sprites[0] = _bundle.LoadAsset<Sprite>(_bundle_root + "/Others/HomeButton/home_btn_idle.png");
        _hm_btn_states_sprites[1] = _bundle.LoadAsset<Sprite>(_bundle_root + "/Others/HomeButton/home_btn_pressed.png");
        _hm_btn_states_sprites[2] = _bundle.LoadAsset<Sprite>(_bundle_root + "/Others/HomeButton/home_btn_released.png");
        // Needs the window transforms resolved in InitTransformsVariables and the button renamed
        // in ImproveEndChapterWindow.
        AssignHandlers(_hm_btn_states_sprites);

        // Reskinning runs after the handlers are wired and overwrites the prefab sprites and
        // fonts.
        if ( StandartizedUI )
        {
            InitStandartizedUI();
        }
    }

    /// <summary>
    /// Set while a modal window or the fade divider is up. Nothing in this class acts on it; others
    /// read it through GetLockEscapeHandlerState.
    /// </summary>
    void LockEscapeHandler()
    {
        LockEscapeHandlerState = true;
    }

    /// <summary>
    /// True while a window that must not be escaped is open.
    /// </summary>
    public bool GetLockEscapeHandlerState()
    {
        return LockEscapeHandlerState;
    }

    void UnlockEscapeHandler()
    {
        LockEscapeHandlerState = false;
    }

    /// <summary>
    /// Must run after InitTransformsVariables has set EndChapterWindowTF. It adds the timer block
    /// from Resources and renames RestartButtonRight to BecomeVIPButtonRight, and every later
    /// lookup uses the new name.
    /// </summary>
    void ImproveEndChapterWindow()
    {
        GameObject _prefab_timer = Instantiate(Resources.Load<GameObject>("UI/EndChapterPremiumInfo"));
        RectTransform _timer_block = _prefab_timer.GetComponent<RectTransform>();
        _timer_block.gameObject.name = "TimerBlock";
        // Setting parent keeps the world position, so the anchored position and scale are
        // overwritten right after to place the block inside the window.
        _timer_block.parent = EndChapterWindowTF;
        _timer_block.SetAsLastSibling();
        _timer_block.anchoredPosition3D = new Vector3(12.5f, -104, 0f);
        _timer_block.localScale = Vector3.one;

        GameObject _become_vip_btn = EndChapterWindowTF.Find("RestartButtonRight").gameObject;
        _become_vip_btn.gameObject.name = "BecomeVIPButtonRight";
    }

    /// <summary>
    /// Picks the dial sprite from the karma flow variable. With BadBorder -5 and GoodBorder 5, a
    /// value of 3 gives normal (1), -7 gives bad (0) and 8 gives good (2). Both borders count as
    /// normal.
    /// </summary>
    public void UpdateKarmaState()
    {
        if ( KarmaActive )
        {
            int  _kv    = DC.FlowPlayer.GetVariableValueByName(KarmaInfo.KarmaVariable);
            // Values inside [BadBorder, GoodBorder] inclusive give 1, values below give 0 and
            // values above give 2.
            int  _id_st = _kv >= KarmaInfo.BadBorder && _kv <= KarmaInfo.GoodBorder ? 1 : ( _kv < KarmaInfo.BadBorder ? 0 : 2 );
            Sprite _spr  = KarmaInfo.States[_id_st];
            KarmaInfo.KarmaImg.sprite = _spr;
        }
    }

    /// <summary>
    /// Walks the whole subtree depth first and sets the font of every Text. Texts named "Name" get
    /// the character name font when it exists, the two premium texts get the premium font or fall
    /// back to the main font, and all others get the main font. The three fonts are loaded again at
    /// each node.
    /// </summary>
    void AssignFontsRecursively(Transform _tf)
    {
        AssetBundle _bundle = BC.GetUIBundle();
        string _bundle_root = "Assets/Bundles/" + BookID + "/BaseResources/UI/Root";

        string FONTS_SUBFOLDER_STR = _bundle_root + "/Others/Fonts/";

        Font  _main_font      = _bundle.LoadAsset<Font>(FONTS_SUBFOLDER_STR + "main_font.ttf");
        Font  _name_font      = _bundle.LoadAsset<Font>(FONTS_SUBFOLDER_STR + "character_name_font.ttf");
        Font  _premium_font   = _bundle.LoadAsset<Font>(FONTS_SUBFOLDER_STR + "premium_res_font.ttf");

        Text _cur_text = _tf.gameObject.GetComponent<Text>();

        if ( _cur_text != null )
        {
            string _cur_name = _tf.gameObject.name;

            // A "Name" text whose name font is missing from the bundle falls through to the final
            // branch and gets the main font.
            if ( _cur_name == "Name" && _name_font != null )
            {
                _cur_text.font = _name_font;
            }
            else if ( ( _cur_name == "res_keys" || _cur_name == "res_premium" ) )
            {
                if ( _premium_font != null )
                {
                    _cur_text.font = _premium_font;
                }
                else
                {
                    _cur_text.font = _main_font;
                }
            }
            else
            {
                _cur_text.font = _main_font;
            }
        }

        // Recurses into every child, so all Text components under the given root are restyled.
        for ( int i = 0; i < _tf.childCount; i++ )
        {
            AssignFontsRecursively(_tf.GetChild(i));
        }
    }

    /// <summary>
    /// Reskins the standardized layout from fixed paths in the book bundle: fonts, plates, buttons,
    /// icons and the input bar. Every looked-up child must exist, since the chained Find and
    /// ChildImg calls are not null-checked.
    /// </summary>
    public void InitStandartizedUI()
    {
        AssetBundle _bundle       = BC.GetUIBundle();
        string      _bundle_root  = "Assets/Bundles/" + BookID + "/BaseResources/UI/Root";

        Func<string, Sprite> LSC = delegate (string _path)
                                   {
                                   return _bundle.LoadAsset<Sprite>(_path);
                                   };

        //shared
        AssignFontsRecursively(RootTF);

        Transform TopBlockTF = RootTF.Find("TopAndCharacter").Find("Root").Find("TopBlock");
        ConsequencesBlock.ChildImg("WarnIcon").sprite = LSC(_bundle_root + "/Others/ConsequensesIcon/consequences_icon.png");
        TopBlockTF.ChildImg("PremiumResPlate").sprite = LSC(_bundle_root + "/Others/PremiumResourcesPlate/prem_resources_plate.png");

        Transform _premium_plate_tf = TopBlockTF.Find("PremiumResPlate");

        // Every child named "plus_icon" gets the shared plus sprite, so any number of such icons
        // is handled.
        for ( int i = 0; i < _premium_plate_tf.childCount; i++ )
        {
            if ( _premium_plate_tf.GetChild(i).gameObject.name == "plus_icon" )
            {
                _premium_plate_tf.GetChild(i).gameObject.GetComponent<Image>().sprite = LSC(_bundle_root + "/Others/Shared/shared_plus_icon.png");
            }
        }

        TopBlockTF.ChildImg("PremiumResPlate").sprite = LSC(_bundle_root + "/Others/PremiumResourcesPlate/prem_resources_plate.png");

        //book
        Transform DialogBlockTF = RootTF.Find("TextAndChoices").Find("Root");
        Transform WindowsTF     = RootTF.Find("TextAndChoices").Find("WindowsAndNotifications");

        DialogBlockTF.Find("SecondRoleBlock").ChildImg("CharacterNameBlock").sprite = LSC(_bundle_root + "/TextPlates/character_name_plate.png");
        DialogBlockTF.Find("MainHeroBlock").ChildImg("CharacterNameBlock").sprite = LSC(_bundle_root + "/TextPlates/character_name_plate.png");

        Transform MBSTF = DialogBlockTF.Find("SecondRoleBlock").Find("Backgrounds");
        Transform MHTF    = DialogBlockTF.Find("MainHeroBlock").Find("TextBlock").Find("Backgrounds");
        Transform TBTF  = DialogBlockTF.Find("TellerBlock");

        // Grouped by plate size. Each group below gets the matching small, medium, big or huge
        // text plate sprite. Note that SmallWindow's BackgroundHuge sits in the medium group.
        Transform[] _smpbgr =
        {
        MBSTF.Find("BackgroundSmall"),
        MHTF.Find("BackgroundSmall"),
        TBTF.Find("BackgroundSmall"),
        DialogBlockTF.Find("MainHeroBlock").Find("ChoiceBlock").Find("TextBackground"),

        WindowsTF.Find("TypeYourName").Find("InputParent"),
        WindowsTF.Find("ChooseYourLook").Find("TextBlock"),
        };

        Transform[] _medbgr = new Transform[]
        {
            MBSTF.Find("BackgroundMedium"),
            MHTF.Find("BackgroundMedium"),
            TBTF.Find("BackgroundMedium"),
            WindowsTF.Find("SmallWindow").Find("BackgroundHuge")
        };

        Transform[] _bigbgr = new Transform[]
        {
        MBSTF.Find("BackgroundBig"),
        MHTF.Find("BackgroundBig"),
        TBTF.Find("BackgroundBig"),
        };

        Transform[] _hugebgr = new Transform[]
        {
        MBSTF.Find("BackgroundHuge"),
        MHTF.Find("BackgroundHuge"),
        TBTF.Find("BackgroundHuge"),

        WindowsTF.Find("EndChapterWindow").Find("BackgroundHuge"),
        WindowsTF.Find("BuyResWindow").Find("BackgroundHuge"),
        };

        DialogBlockTF.Find("MainHeroBlock").Find("ChoiceBlock").Find("TimerBlock").ChildImg("TimerIcon").sprite = LSC(_bundle_root + "/Choice/Timer/choice_timer_background.png");
        DialogBlockTF.Find("MainHeroBlock").Find("ChoiceBlock").Find("PatternLine1").ChildImg("LockIcon").sprite = LSC(_bundle_root + "/Choice/Lock/choice_lock.png");

        // Sets the 4-, 3- and 2-line choice backgrounds from files named
        // choice_<n>_variants_background.png.
        for ( int i = 4; i >= 2; i-- )
        {
            DialogBlockTF.Find("MainHeroBlock").Find("ChoiceBlock").ChildImg("ChoiceWith" + i + "Lines").sprite = LSC(_bundle_root + "/Choice/ChoiceBackgrounds/choice_" + i + "_variants_background.png");
        }

        DialogBlockTF.Find("MainHeroBlock").Find("ChoiceBlock").Find("PatternLine1").Find("Background").ChildImg("BlockedBack").sprite = LSC(_bundle_root + "/Choice/Frames/blocked_choice_frame_idle.png");

        WindowsTF.Find("EndChapterWindow").ChildImg("DiamondIcon").sprite = LSC(_bundle_root + "/Others/Shared/shared_diamond_icon.png");
        WindowsTF.Find("EndChapterWindow").Find("ContinueButtonRight").Find("Button").ChildImg("KeyIcon").sprite = LSC(_bundle_root + "/Others/Shared/shared_key_icon.png");

        Transform[] _smbtn = new Transform[]
        {
        WindowsTF.Find("EndChapterWindow").Find("SmallButtonLeft"),
        WindowsTF.Find("BuyResWindow").Find("SmallButtonLeft"),
        WindowsTF.Find("BuyResWindow").Find("SmallButtonRight"),
        WindowsTF.Find("SmallWindow").Find("SmallButtonLeft"),
        };

        Transform[] _widebtn = new Transform[]
        {
           WindowsTF.Find("EndChapterWindow").Find("ContinueButtonRight"),
           WindowsTF.Find("EndChapterWindow").Find("BecomeVIPButtonRight")
        };

        Transform[] _acceptbtn = new Transform[]
        {
        WindowsTF.Find("TypeYourName").Find("AcceptButton"),
        WindowsTF.Find("ChooseYourLook").Find("AcceptButton")
        };

        Transform[] _5angpl = new Transform[]
        {
        WindowsTF.Find("ChooseYourLook").Find("1Variant").Find("Emotion5Angle"),
        WindowsTF.Find("ChooseYourLook").Find("2Variant").Find("Emotion5Angle"),
        WindowsTF.Find("ChooseYourLook").Find("3Variant").Find("Emotion5Angle")
        };

        WindowsTF.ChildImg("Notification").sprite = LSC(_bundle_root + "/Others/MessagePopups/message_popup_background.png");

        //inputfield
        WindowsTF.Find("TypeYourName").Find("InputParent").ChildImg("InputField").sprite = LSC(_bundle_root + "/Others/InputField/input_bar_background.png");

        // Each loop assigns one shared sprite path to every object in its group.
        for ( int i = 0; i < _smpbgr.Length; i++ )
        {
            _smpbgr[i].gameObject.GetComponent<Image>().sprite = LSC(_bundle_root + "/TextPlates/small_text_plate.png");
        }

        for ( int i = 0; i < _medbgr.Length; i++ )
        {
            _medbgr[i].gameObject.GetComponent<Image>().sprite = LSC(_bundle_root + "/TextPlates/medium_text_plate.png");
        }

        for ( int i = 0; i < _bigbgr.Length; i++ )
        {
            _bigbgr[i].gameObject.GetComponent<Image>().sprite = LSC(_bundle_root + "/TextPlates/big_text_plate.png");
        }

        for ( int i = 0; i < _hugebgr.Length; i++ )
        {
            _hugebgr[i].gameObject.GetComponent<Image>().sprite = LSC(_bundle_root + "/TextPlates/huge_text_plate.png");
        }

        for ( int i = 0; i < _smbtn.Length; i++ )
        {
            _smbtn[i].Find("Button").gameObject.GetComponent<Image>().sprite = LSC(_bundle_root + "/Windows/SmallButton/small_wnd_btn_idle.png");
        }

        for ( int i = 0; i < _widebtn.Length; i++ )
        {
            _widebtn[i].Find("Button").gameObject.GetComponent<Image>().sprite = LSC(_bundle_root + "/Windows/WideButton/wide_wnd_btn_idle.png");
        }

        for ( int i = 0; i < _acceptbtn.Length; i++ )
        {
            _acceptbtn[i].gameObject.GetComponent<Image>().sprite = LSC(_bundle_root + "/Choice/ChoiceButtons/default/btn_idle.png");
        }

        for ( int i = 0; i < _5angpl.Length; i++ )
        {
            _5angpl[i].gameObject.GetComponent<Image>().sprite = LSC(_bundle_root + "/CharacterPlates/blue_character_plate.png");
        }
    }

    /// <summary>
    /// Reopening sets the flag again, so parallax resumes.
    /// </summary>
    public void Show()
    {
        BookIsOpened = true;
        RootTF.gameObject.SetActive(true);
    }

    public void Hide()
    {
        BookIsOpened = false;
        RootTF.gameObject.SetActive(false);
    }

    /// <summary>
    /// Stops the location wait, typing and slide-in coroutines. This parameterless method does not
    /// destroy the component or its object.
    /// </summary>
    public void Destroy()
    {
        if ( ChangeLocationWaitingCor != null )
        {
            StopCoroutine(ChangeLocationWaitingCor);
        }
        if ( CurrentTextType != null )
        {
            StopCoroutine(CurrentTextType);
        }
        if ( BuildDialogFragCoroutine != null )
        {
            StopCoroutine(BuildDialogFragCoroutine);
        }
    }

    /// <summary>
    /// Adds a click entry to the object's EventTrigger, creating the trigger if needed. Calling it
    /// twice on the same object adds two entries, and both run on a click. With _need_to_scale, a
    /// ButtonScaleStates component is added on each call.
    /// </summary>
    public void _assignHandler(bool _need_to_scale, Transform _tf, Action _handler)
    {
        EventTrigger TR = _tf.gameObject.GetComponent<EventTrigger>();
        if ( TR == null )
        {
            TR = _tf.gameObject.AddComponent<EventTrigger>();
        }

        EventTrigger.Entry click = new EventTrigger.Entry();
        click.eventID = EventTriggerType.PointerClick;
        click.callback.AddListener((eventData) =>
                                   {
                                   _handler();
                                   }
                                   );
        TR.triggers.Add(click);

        // Only buttons that need press feedback get the scaling component. The look variants and
        // the tap area pass false.
        if ( _need_to_scale )
        {
            _tf.gameObject.AddComponent<ButtonScaleStates>();
        }
    }

    /// <summary>
    /// Wires every window button, the full-screen tap area, the home button and the shop icons. It
    /// requires all window transforms, and the renamed BecomeVIP button, to be present.
    /// </summary>
    void AssignHandlers(Sprite[] _hm_btn_states_sprites)
    {
        // The look-selection handlers are skipped when that window has no children.
        if ( ChooseYourLookTF.childCount > 0 )
        {
            _assignHandler(false, ChooseYourLookTF.Find("1Variant"),     () => { ChooseLookWithN(0); });
            _assignHandler(false, ChooseYourLookTF.Find("2Variant"),     () => { ChooseLookWithN(1); });
            _assignHandler(false, ChooseYourLookTF.Find("3Variant"),     () => { ChooseLookWithN(2); });
            _assignHandler(true,  ChooseYourLookTF.Find("AcceptButton"), () => { AcceptChoosingLook();SoundC.Play(GameSoundE.M_DefaultClick); });
        }
        _assignHandler(true,  TypeYourNameTF.Find("AcceptButton"),                      () => { AcceptNameHandler(); });
        _assignHandler(true,  SmallWindowTF.Find("SmallButtonLeft").Find("Button"),     () => { CloseinformationWindow();SoundC.Play(GameSoundE.M_DefaultClick); });
        _assignHandler(true,  EndChapterWindowTF.Find("SmallButtonLeft").Find("Button"),    () => { HideEndChapterWindow();SoundC.Play(GameSoundE.M_DefaultClick); });
        _assignHandler(true,  EndChapterWindowTF.Find("ContinueButtonRight").Find("Button"), () => { ContinueChapterEndWindow();SoundC.Play(GameSoundE.M_DefaultClick); });

        //BecomeVIPButtonHandlerType
        _assignHandler(true, EndChapterWindowTF.Find("BecomeVIPButtonRight").Find("Button"), () => { BecomeVIPButtonHandler();SoundC.Play(GameSoundE.M_DefaultClick); });

        Transform[] _rbtn = new Transform[]
        {
          EndChapterWindowTF.Find("ContinueButtonRight"),
          EndChapterWindowTF.Find("BecomeVIPButtonRight")
        };

        for ( int i = 0; i < _rbtn.Length; i++ )
        {
            if ( _rbtn[i].gameObject.GetComponent<BounceButtonAnim>() == null )
            {
                _rbtn[i].gameObject.AddComponent<BounceButtonAnim>();
            }
        }

        _assignHandler(true,  BuyResWindowTF.Find("SmallButtonLeft").Find("Button"),  () => { HideBuyPremiumWindow();SoundC.Play(GameSoundE.M_DefaultClick); });
        _assignHandler(true,  BuyResWindowTF.Find("SmallButtonRight").Find("Button"), () => { AcceptBuyPremiumWindow();SoundC.Play(GameSoundE.M_DefaultClick); });
        // Any tap on the wrapper outside the dialogue blocks calls DC.Continue().
        _assignHandler(false, RootTF.Find("TopAndCharacter").Find("Root").Find("ContinueHandlerWrapper"), () => { DC.Continue();});

        Transform TopBlockTF = RootTF.Find("TopAndCharacter").Find("Root").Find("TopBlock");
        Transform closeBtnTF = TopBlockTF.Find("HomeButton");

        Button3States _close_btn_3_states = closeBtnTF.gameObject.GetComponent<Button3States>();
        if ( _close_btn_3_states == null )
        {
            _close_btn_3_states = closeBtnTF.gameObject.AddComponent<Button3States>();
        }

        _close_btn_3_states.IdleState = _hm_btn_states_sprites[0];
        _close_btn_3_states.PressedState = _hm_btn_states_sprites[1];
        _close_btn_3_states.ReleasedState = _hm_btn_states_sprites[2];

        Button _cb = closeBtnTF.gameObject.GetComponent<Button>();

        if ( _cb != null )
        {
            _cb.transition = Selectable.Transition.None;
        }

        // Nudges the home button 0.5 units left and 0.2 units up in local space.
        closeBtnTF.localPosition             -= new Vector3(0.5f, -0.2f, 0f);
        closeBtnTF.gameObject.GetComponent<Image>().sprite =  _close_btn_3_states.IdleState;

        _assignHandler(false, TopBlockTF.Find("HomeButton"),          () => { DC.CloseBook(true);SoundC.Play(GameSoundE.M_CloseOrReturnClick); });

        Transform PremiumResPlateTF   = TopBlockTF.Find("PremiumResPlate");
        // Each plus icon gets its own instance of the shop wrapper as a tap area. The first one
        // found calls DC.OpenShop(false) and every later one calls DC.OpenShop(true).
        GameObject _shop_wrapper = Resources.Load<GameObject>("UI/OpenShopInBookWrapper");
        bool _sp = false;

        for ( int i = 0; i < PremiumResPlateTF.childCount; i++ )
        {
            if ( PremiumResPlateTF.GetChild(i).gameObject.name == "plus_icon" )
            {
                Transform _ptf = PremiumResPlateTF.GetChild(i);
                Transform _ishw = Instantiate(_shop_wrapper).transform;
                _ishw.parent = _ptf;
                _ishw.localPosition = Vector3.zero;
                _ishw.localScale = Vector3.one;
                // A copy of _sp is taken before the flag flips, so each lambda keeps the value it
                // had at its own iteration.
                bool _csp = _sp;
                _assignHandler(false, _ishw, () => { DC.OpenShop(_csp); });
                _sp = true;
            }
        }
    }

    /// <summary>
    /// Cuts both running animations short and returns true when either one was cut. Because the
    /// slide-in finalizer shows the blocks, and that can start a new typing run that sets
    /// WhildeTypeingText, a single call can complete both the slide-in and the typing.
    /// </summary>
    public bool CheckFinalizationBuildingDialogFrag()
    {
        bool _success_state = false;

        if ( WhildeBuildingDialogFrag )
        {
            if ( BuildDialogFragCoroutine != null )
            {
                StopCoroutine(BuildDialogFragCoroutine);
            }

            // Jumps the pentagon to its rest transform and shows the text blocks, as the normal
            // end of the animation would.
            FinalizeBuildingDialogFrag();
            _success_state = true;
            WhildeBuildingDialogFrag = false;
        }

        // Checked after the slide-in branch, so typing started by that finalizer is completed in
        // the same call.
        if ( WhildeTypeingText )
        {
            if ( CurrentTextType != null )
            {
                StopCoroutine(CurrentTextType);
            }

            FinalizeTextTyping();
            _success_state = true;
            WhildeTypeingText = false;
        }

        return _success_state;
    }

    void LocalizLabelsInsideBook()
    {
        ConsequencesBlock.ChildTxt("Text").text = Localiz.G("InBookWarBlockLabel");
    }

    /// <summary>
    /// Enlarges the background by 10% so that it can shift without exposing its edges, then keeps
    /// 85% of that margin as the travel range. For a 1000x2000 image: the margin is 100x200, the
    /// size becomes 1100x2200, and DL_OffsetSize becomes 85x170.
    /// </summary>
    void InitDynamicLocation()
    {
        DL_BaseOffsetCur = new Vector2();
        DL_BaseOffsetReach = new Vector2();

        RectTransform _tf = LocationImage.rectTransform;
        // The margin is taken from the size left by AdaptToScreen, which Init runs before this
        // method.
        DL_OffsetSize = _tf.sizeDelta * 0.1f;

        _tf.sizeDelta = _tf.sizeDelta + DL_OffsetSize;

        DL_OffsetSize *= 0.85f;

        DL_BasePos = _tf.anchoredPosition;

        Debug.Log("DL_BasePos " + DL_BasePos);
        Debug.Log("DL_OffsetSize " + DL_OffsetSize);

        LocationRTF = _tf;
    }

    /// <summary>
    /// Moves the background each frame by a mix of the speaker side and the device tilt. The
    /// combined offset is 0.5 times the side value plus 0.5 times the tilt, each within -1 to 1,
    /// scaled by half of DL_OffsetSize. With a 85x170 range the shift stays within 42.5 by 85
    /// units.
    /// </summary>
    void UpdateDynamicLocation()
    {
        if ( LocationRTF == null )
        {
            return;
        }

        // At 8 units per second, a full swing from -1 to 1 takes 0.25 seconds.
        DL_BaseOffsetCur = Vector2.MoveTowards(DL_BaseOffsetCur, DL_BaseOffsetReach, Time.deltaTime * 8f);

        // Tilt is read only on iPhone and Android players. Elsewhere DL_AccelOffset keeps its last
        // value, which starts at zero.
        if ( Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android )
        {
            Vector2 _accm_curt = new Vector2(-Input.acceleration.x * 1.4f, -Input.acceleration.y * 1f);
            Vector2 _accm_diff = _accm_curt - DL_AccelOffset;
            if ( Mathf.Abs(_accm_diff.x) > 0.1f || Mathf.Abs(_accm_diff.y) > 0.1f )
            {
                DL_AccelOffset = Vector2.MoveTowards(DL_AccelOffset, _accm_curt, Time.deltaTime * 2f);
            }
        }

        // The clamp keeps the tilt share within -1 to 1 even though the x input is amplified by
        // 1.4.
        DL_AccelOffset.x = Mathf.Clamp(DL_AccelOffset.x, -1f, 1f);
        DL_AccelOffset.y = Mathf.Clamp(DL_AccelOffset.y, -1f, 1f);

        // Equal weights mean a full speaker offset with no tilt moves the image half of its range.
        Vector2 _overall_offset = new Vector2(DL_BaseOffsetCur.x * 0.5f + DL_AccelOffset.x * 0.5f,
                                              DL_BaseOffsetCur.y * 0.5f + DL_AccelOffset.y * 0.5f);

        // Halving the range lets the image move at most DL_OffsetSize / 2 either way, which stays
        // inside the enlarged margin.
        _overall_offset.Scale(DL_OffsetSize / 2);

        Vector2 _final_pos = DL_BasePos + _overall_offset;

        LocationRTF.anchoredPosition = _final_pos;

    }

    /// <summary>
    /// ShowDialogueFragment passes true for the main hero, so the image drifts toward -1 when the
    /// main hero speaks and toward +1 for the second speaker.
    /// </summary>
    void SetDynamicLocationBaseOffset(bool _left)
    {
        DL_BaseOffsetReach = new Vector2(_left ? -1f : 1f, 0f);
    }

    Action SubChapterDividerHandler;

    UnityEngine.UI.Image SubChapterDivider;
    float SubchapterDividerTimer;
    int SubchapterDividerDirection;

    /// <summary>
    /// Fades a black full-screen image in, runs _act at full black, then fades it out and clears
    /// the escape lock. GameObject.Find only finds active objects, so the divider must be active
    /// the first time this runs.
    /// </summary>
    public void ShowSubchapterDivider(Action _act)
    {
        LockEscapeHandler();

        if ( SubChapterDivider == null )
        {
            // The reference is cached, so the scene search happens only once.
            SubChapterDivider = GameObject.Find("SubchapterDivider").GetComponent<UnityEngine.UI.Image>();
        }

        HideDialogueFragments();

        SubChapterDivider.enabled = true;

        // Direction 1 means fading in. The timer counts down from 1 at 1.7 per second, so each
        // half of the fade takes about 0.59 seconds.
        SubchapterDividerTimer = 1f;
        SubchapterDividerDirection = 1;

        SubChapterDividerHandler = _act;
    }

    void HideSubchapterDivider()
    {
        UnlockEscapeHandler();
        if ( SubChapterDivider != null )
        {
            SubChapterDivider.enabled = false;
        }
    }

    /// <summary>
    /// Called every frame by Update. While fading in, the alpha is 1 - timer (timer 0.7 gives alpha
    /// 0.3); while fading out, the alpha equals the timer.
    /// </summary>
    void UpdateSubchapterDivider()
    {
        if ( SubChapterDivider != null && SubChapterDivider.enabled )
        {
            // Only the alpha changes; the color stays black in both directions.
            SubChapterDivider.color = new Color(0f, 0f, 0f, SubchapterDividerDirection == 1 ? 1f -
                                                            SubchapterDividerTimer : SubchapterDividerTimer);
            SubchapterDividerTimer -= Time.deltaTime * 1.7f;

            // At the midpoint the handler runs once and is cleared before fading out, so it cannot
            // run twice.
            if ( SubchapterDividerTimer <= 0f )
            {
                if ( SubchapterDividerDirection == 1 )
                {
                    if ( SubChapterDividerHandler != null )
                    {
                        SubChapterDividerHandler();
                        SubChapterDividerHandler = null;
                    }
                    SubchapterDividerDirection = -1;
                    SubchapterDividerTimer     = 1f;
                }
                else
                {
                    HideSubchapterDivider();
                }
            }
        }
    }

    /// <summary>
    /// Rescales and repins the HUD for screens that are not 16:9. _aspect_dif is (16/9) /
    /// (height/width). A 1080x1920 screen gives 1.0 and returns early. A 1125x2436 screen gives
    /// about 0.82, which shrinks elements and repins them to the corners. A 1536x2048 screen gives
    /// about 1.33, which enlarges the background.
    /// </summary>
    public void AdaptToScreen()
    {
        // Portrait ratio: height over width.
        float _ratio = (float)Screen.height / Screen.width;
        float _aspect_dif = 16f / 9f / _ratio;
        bool _split_16_9 = _aspect_dif < 1.09f;

        // Screens within 3% of 16:9 keep the prefab layout unchanged.
        if ( Mathf.Abs(_aspect_dif - 1f) < 0.03f )
        {
            return;
        }

        RectTransform _dynamic_background      = LocationImage.transform.RTF();

        // Only wider-than-16:9 screens enlarge the background, so that it still covers the width.
        if ( _aspect_dif > 1f )
        {
            _dynamic_background.sizeDelta *= _aspect_dif;
        }

        Transform _topTF = RootTF.Find("TopAndCharacter").Find("Root").Find("TopBlock");
        RectTransform _dynamic_left_top      = _topTF.Find("HomeButton").RTF();
        RectTransform _dynamic_warning_block = ConsequencesBlock.RTF();
        RectTransform _dynamic_left_char     = MainCharacterRoot.RTF();

        bool          _premium_resources_enabled = !string.IsNullOrEmpty(BC.Meta.KarmaCurrency) && BC.Meta.KarmaCurrency != "-";
        string                _selected_type_plate = !StandartizedUI ? "ResourcesPlate" : _premium_resources_enabled ? "ResourcesPlateType2" : "ResourcesPlateType1";

        RectTransform _dynamic_incres_block        = IncreaseResBlockPattern.RTF();
        RectTransform _dynamic_right_res           = _topTF.Find(_selected_type_plate).RTF();
        RectTransform _dynamic_right_char          = SecondCharacterRoot.RTF();

        Debug.Log("aspect diff " + _aspect_dif);
        Camera _cam = FindObjectOfType<Camera>();
        Vector3[] _corners = new Vector3[2];
        _corners[0] = _cam.ScreenToWorldPoint(new Vector3(0f, Screen.height, 0f));
        _corners[1] = _cam.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height, 0f));

        List<RectTransform[]> _sides = new List<RectTransform[]>();
        _sides.Add(new RectTransform[] { _dynamic_left_top, _dynamic_warning_block, _dynamic_left_char });
        _sides.Add(new RectTransform[] { _dynamic_incres_block, _dynamic_right_res, _dynamic_right_char });

        // Corner 0 (top left) anchors the left group (home button, warning block, main hero).
        // Corner 1 (top right) anchors the right group (popup pattern, resource plate, second
        // character).
        for ( int i = 0; i < _corners.Length; i++ )
        {
            Vector3 _basePos = _corners[i];

            for ( int j = 0; j < _sides[i].Length; j++ )
            {
                // Each element is moved onto the corner in world space, and then its original
                // anchored offset is added back, so it keeps its distance from the corner instead
                // of from its anchor.
                Vector2 _tunedScreenPos = -_sides[i][j].anchoredPosition;
                _basePos.z = _sides[i][j].position.z;
                // The top-most element of each side has its offset divided by the aspect factor
                // and its corner pushed out slightly, 0.7% vertically and, on the left side, 2%
                // horizontally.
                if ( j == 0 )
                {
                    _tunedScreenPos /= _aspect_dif;

                    _basePos.y *= 1.007f;

                    if ( i == 0 )
                    {
                        _basePos.x *= 1.02f;
                    }

                }
                // Characters keep their own world y. Their y offset is zeroed, or set so that they
                // rise 30 units on screens narrower than an aspect factor of 0.88.
                if ( j == 2 )
                {
                    _basePos.y = _sides[i][j].position.y; //center of the screen
                    if ( _aspect_dif < 0.88f )
                    {
                        _tunedScreenPos.y = -30;
                    }
                    else
                    {
                        _tunedScreenPos.y = 0;
                    }
                }
                _sides[i][j].position = _basePos;

                _sides[i][j].anchoredPosition -= _tunedScreenPos;
            }
        }

        // For factors below 1.09, the home button, the resource plate, both pentagons and the
        // dialogue and window roots are scaled by the factor, for example times 0.82 on a
        // 1125x2436 screen.
        if ( _split_16_9 )
        {
            //additional rescaling
            RectTransform _rescale_1 = _topTF.Find("HomeButton").RTF();
            _rescale_1.localScale = _rescale_1.localScale * _aspect_dif;

            RectTransform _rescale_2 = _topTF.Find(_selected_type_plate).RTF();
            _rescale_2.localScale *= _aspect_dif;

            MainCharacterRoot.Find("5Agnle").localScale *= _aspect_dif;
            SecondCharacterRoot.Find("5Agnle").localScale *= _aspect_dif;

            RootTF.Find("TextAndChoices").Find("WindowsAndNotifications").localScale *= _aspect_dif;
            RootTF.Find("TextAndChoices").Find("Root").localScale *= _aspect_dif;
        }

        if ( _split_16_9 )
        {
            RectTransform _rescale_3 = _topTF.Find("PremiumResPlate").RTF();
            _rescale_3.localScale *= _aspect_dif;
        }
    }

    /// <summary>
    /// Deactivates every direct child of the windows root, including the notification.
    /// </summary>
    void HideAllWindows()
    {
        for ( int i = 0; i < WindowsRoot.childCount; i++ )
        {
            WindowsRoot.GetChild(i).gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Enters intro mode: it hides the dialogue root and every top element except the background,
    /// sets the intro location without starting the location wait, and shows the name window.
    /// FinishIntroMode undoes the hiding.
    /// </summary>
    public void ShowTypeYourNameWindow()
    {
        LockEscapeHandler();

        HideAllWindows();

        Transform _dialog_blockTF = RootTF.Find("TextAndChoices").Find("Root");
        _dialog_blockTF.gameObject.SetActive(false);

        Transform _topTF = RootTF.Find("TopAndCharacter").Find("Root");
        for ( int i = 0; i < _topTF.childCount; i++ )
        {
            Transform _tf = _topTF.GetChild(i);
            // Only the location background stays active among the top children.
            _tf.gameObject.SetActive(_tf.gameObject.name == "LocationBackground");
        }

        //Change to new bg
        ChangleLocation(DC.GetIntroLocation(), true);

        // The labels are filled after activation with localized titles and the default player name
        // placeholder.
        TypeYourNameTF.gameObject.SetActiveRecursively(true);

        Transform _btn_tf = TypeYourNameTF.Find("AcceptButton");

        Transform _inputptf        = TypeYourNameTF.Find("InputParent");
        Transform _inputTF         = _inputptf.Find("InputField");
        _inputptf.ChildTxt("TypeNameLabel").text = Localiz.G("InBookTypeNameTitle");
        _inputTF.ChildTxt("Placeholder").text   = LocalizController.instance.GetBookLocalizString("DefaultPlayerName");

        _btn_tf.ChildTxt("Text").text = Localiz.G("InBookTypeNameAcceptButton");
    }

    /// <summary>
    /// Saves the typed name and moves on to hair selection. It reads the visible Text child of the
    /// input field.
    /// </summary>
    public void AcceptNameHandler()
    {
        Transform _inputptf = TypeYourNameTF.Find("InputParent");
        Transform _inputTF  = _inputptf.Find("InputField");

        string     _name  = _inputTF.ChildTxt("Text").text;
        // An empty input stores the localized default player name instead.
        if ( _name == string.Empty )
        {
            _name = LocalizController.instance.GetBookLocalizString("DefaultPlayerName");
        }

        DC.SavePlayerName(_name);
        TypeYourNameTF.gameObject.SetActiveRecursively(false);
        ShowChooseYourLook(0);
    }

    /// <summary>
    /// Stores the pick for the current mode: hair when the mode is 0, clothes otherwise. The
    /// selected variant is drawn at 0.71 and the others at 0.45; the negative x scale mirrors the
    /// pentagons horizontally.
    /// </summary>
    public void ChooseLookWithN(int _n)
    {
        if ( ChooseLookMode == 0 )
        {
            LookChoosedHair = _n;
        }
        else
        {
            LookChoosedClothes = _n;
        }

        for ( int i = 0; i < 3; i++ )
        {
            // Index 1 picked means scales 0.45, 0.71 and 0.45 for the three variants.
            float _sc = i == _n ? 0.71f : 0.45f;
            ChooseLookPentagons[i].localScale = new Vector3(-_sc, _sc, _sc);
        }
    }

    public void SetCustmizationChoices(int _hair, int _clothes)
    {
        LookChoosedHair = _hair;
        LookChoosedClothes = _clothes;
    }

    /// <summary>
    /// Shows hair (mode 0) or clothes (mode 1) selection with three variants of the "Main"
    /// character. When the book has neither custom hair nor custom clothes, it goes straight to
    /// AcceptChoosingLook.
    /// </summary>
    void ShowChooseYourLook(int _mode)
    {
        // The mode is not set on this path, so AcceptChoosingLook sees the previous mode, which is
        // -1 at intro start, and finishes the intro.
        if ( BC.Meta.CustomClothesCount == 0 && BC.Meta.CustomHairCount == 0 )
        {
            AcceptChoosingLook();
            return;
        }
        ChooseLookMode = _mode;

        Transform _txtptf = ChooseYourLookTF.Find("TextBlock");
        _txtptf.ChildTxt("Text").text = _mode == 0 ? Localiz.G("InBookChooseHairTitle") : Localiz.G("InBookChooseClothesTitle");
        _txtptf.ChildTxt("Text").horizontalOverflow = HorizontalWrapMode.Overflow;

        Transform _ctbtn = ChooseYourLookTF.Find("AcceptButton");
        _ctbtn.ChildTxt("Text").text = Localiz.G("InBookChooseLookAcceptButton");

        ChooseYourLookTF.gameObject.SetActiveRecursively(true);

        for ( int i = 0; i < 3; i++ )
        {
            // Builds each variant with look index i. BuildCharacterSpritesList picks hair by i in
            // mode 0 and clothes by i in mode 1.
            FillChPentagon(ChooseLookPentagons[i].Find("Character"), BuildCharacterSpritesList(BC.Meta.Characters.Find((_ch) => _ch.BaseNameInAtlas == "Main"), "Standart", i).ToArray());
        }

        // Preselects the first variant, which also resets the stored pick for this mode to 0.
        ChooseLookWithN(0);
    }

    /// <summary>
    /// After hair selection, clothes selection follows only when the book has custom clothes.
    /// Otherwise the window closes and the fade divider runs FinishIntroMode at full black.
    /// </summary>
    public void AcceptChoosingLook()
    {
        if ( ChooseLookMode == 0 && BC.Meta.CustomClothesCount > 0 )
        {
            ShowChooseYourLook(1);
        }
        else
        {
            ChooseYourLookTF.gameObject.SetActiveRecursively(false);
            ShowSubchapterDivider(() => { FinishIntroMode(); });
        }
    }

    /// <summary>
    /// Saves the look picks, reactivates the top and dialogue roots hidden by
    /// ShowTypeYourNameWindow, hides the popup pattern and the warning block that reactivation
    /// turned on, and leaves look mode.
    /// </summary>
    private void FinishIntroMode()
    {
        UnlockEscapeHandler();

        DC.SaveCustomizationChoicee(LookChoosedHair, LookChoosedClothes);

        RootTF.Find("TopAndCharacter").Find("Root").gameObject.SetActiveRecursively(true);
        RootTF.Find("TextAndChoices").Find("Root").gameObject.SetActive(true);

        IncreaseResBlockPattern.gameObject.SetActive(false);
        HideConsequencesBlock();
        ChooseLookMode = -1;
        DC.FinishIntroMode();
    }

    /// <summary>
    /// Opens the purchase window for diamonds or keys. _id is the choice to retry after purchase,
    /// or -1 for an episode unlock. The chosen item is stored for AcceptBuyPremiumWindow and
    /// SuccessPurchaseHandler.
    /// </summary>
    public void ShowBuyPremiumWindow(bool _diamond, int _id, int _need_value)
    {
        LockEscapeHandler();

        BuyPremiumWindowChoiceID  = _id;
        BuyPremiumDiamondMode     = _diamond;

        int _current_point_curr_value = DC.GetPremCurrencyValue(_diamond);
        int _diff                     = _need_value - _current_point_curr_value;

        Purchaser _purch_comp = ShopInfo.GetPurchaserComp();
        InAppData _iappdata;

        if ( _diamond )
        {
            // Diamonds: uses the first of shop items 0, 1 and 2 whose NewCount covers the
            // shortfall, or item 2 if none does. For example, needing 30 with 10 owned gives a
            // shortfall of 20; item 0 with 15 is skipped and item 1 with 50 is taken.
            _iappdata = _purch_comp.GetItemData(EShopSection.Diamonds, 0);

            if ( _iappdata.NewCount < _diff )
            {
                _iappdata = _purch_comp.GetItemData(EShopSection.Diamonds, 1);

                if ( _iappdata.NewCount < _diff )
                {
                    _iappdata = _purch_comp.GetItemData(EShopSection.Diamonds, 2);
                }
            }
        }
        else
        {
            _iappdata = _purch_comp.GetItemData(EShopSection.Keys, 0);
        }

        // The stored id is used by AcceptBuyPremiumWindow to start the purchase of this exact
        // item.
        BuyPremiumItemGameID = _iappdata.GameID;

        BuyResWindowTF.gameObject.SetActiveRecursively(true);

        BuyResWindowTF.ChildImg("DarkBackground").color = new Color(0f, 0f, 0f, 0.7f);

        // One of two fixed messages, picked by whether _id names a choice.
        BuyResWindowTF.ChildTxt("Text1").text = _id != -1 ? "Не хватает ресурсов для завершения выбора. Получи их прямо сейчас!" : "Не хватает ресурсов для открытия этого эпизода. Получи их прямо сейчас!";
        BuyResWindowTF.Find("SmallButtonLeft").Find("Button").ChildTxt("Text").text  = Localiz.G("InBookBuyResWindowCloseButton");

        string _product_id = _iappdata.MarketID;

        BuyResWindowTF.Find("SmallButtonRight").Find("Button").ChildTxt("Text").text = Localiz.Price(ShopInfo.GetPurchaserComp().GetPriceByID(_product_id));

        BuyResWindowTF.ChildTxt("PremiumCount").text = _iappdata.NewCount.ToString();

        RectTransform _premium_icon = BuyResWindowTF.ChildRTF("KeyIcon");
        _premium_icon.sizeDelta = new Vector2(200f, 200f);

        BuyResWindowTF.ChildRTF("PremiumCount").anchoredPosition = new Vector2(116, -81);

        // Icon resource name from the currency and the item id: diamonds with GameID 2 loads
        // "UI/NotEnoughResourcesIcons/diamonds_2".
        string _rs = ( _diamond ? "diamonds" : "tickets" ) + "_" + _iappdata.GameID;
        _premium_icon.gameObject.GetComponent<Image>().sprite = Resources.Load<Sprite>("UI/NotEnoughResourcesIcons/" + _rs);

        BuyResWindowTF.Find("DiamondIcon").gameObject.SetActive(false);
    }

    /// <summary>
    /// Shows a text in the small window. No escape lock is set.
    /// </summary>
    public void ShowInformationWindow(string _text)
    {
        SmallWindowTF.gameObject.SetActiveRecursively(true);
        SmallWindowTF.ChildTxt("Text").text = _text;
    }

    public void CloseinformationWindow()
    {
        SmallWindowTF.gameObject.SetActiveRecursively(false);
    }

    public void HideBuyPremiumWindow()
    {
        UnlockEscapeHandler();
        BuyResWindowTF.gameObject.SetActiveRecursively(false);
    }

    /// <summary>
    /// Uses the currency mode and item id stored by the last ShowBuyPremiumWindow call.
    /// </summary>
    public void AcceptBuyPremiumWindow()
    {
        ShopInfo.ActivatePurchaseHandler(BuyPremiumDiamondMode ? EShopSection.Diamonds : EShopSection.Keys, BuyPremiumItemGameID, PurchaseSourceEnum.PremiumChoiceOrEndChapterWindow);
    }

    /// <summary>
    /// Credits the purchased count to diamonds or keys, closes the window, and, when the window was
    /// opened for a choice, selects that choice again with the extra flag set to true.
    /// </summary>
    public void SuccessPurchaseHandler(bool _diamonds, int _count)
    {
        ChangeCurrencies(_diamonds ? _count : 0, !_diamonds ? _count : 0);
        HideBuyPremiumWindow();
        if ( BuyPremiumWindowChoiceID != -1 )
        {
            DC.ChooseChoiceEntryHandler(BuyPremiumWindowChoiceID, true);
        }
    }

    public void FailedPurchaseHandler()
    {
        ShowInformationWindow(Localiz.Native("Покупка не удалась. Попробуйте позже."));
    }

    /// <summary>
    /// Set by ShowBuyPremiumWindow and ShowChapterEndWindow and read by the purchase and button
    /// handlers. BecomeVIPButtonHandlerType 1 opens the VIP screen; 0 does nothing.
    /// </summary>
    public int BuyPremiumWindowChoiceID;
    public bool BuyPremiumDiamondMode;
    public int BuyPremiumItemGameID;
    public int BecomeVIPButtonHandlerType;

    /// <summary>
    /// Shows the notification for 2 seconds; Update hides it when the timer runs out.
    /// </summary>
    public void ShowNotification(string _text)
    {
        NotificationTF.gameObject.SetActiveRecursively(true);
        NotificationTF.ChildTxt("Text").text = _text;
        NotificationTimer = 2f;
    }

    public float NotificationTimer = 0f;

    public void HideNotification()
    {
        NotificationTF.gameObject.SetActiveRecursively(false);
    }

    /// <summary>
    /// Builds and shows the end-of-chapter or end-of-book window, grants the reward and finishes
    /// the chapter. With _reopen, the previous chapter number is shown, the VIP bonus is dropped,
    /// and the finish and reward steps are skipped. When AIReader.Instance.isActive() is true, the
    /// window, the finish and the reward are all skipped, and only the triggers at the end run.
    /// </summary>
    public void ShowChapterEndWindow(bool end_of_book = false, bool _reopen = false)
    {
        LockEscapeHandler();

        DC.StopSoundsAndMusic();
        if ( !AIReader.Instance.isActive() )
        {
            EndChapterWindowTF.gameObject.SetActiveRecursively(true);
            // A reopened window refers to the chapter just finished, which is one below the
            // current one.
            int      _ch_n     = DC.GetCurrentChapterN() + ( _reopen ? -1 : 0 );
            bool     _vip        = ShopInfo.GetVIPSubscriptionState();

            AvailableBookInfo _bookinf     = GameController.instance.ServerM.getBookInfoByID(BookID);

            int      _avch     = _bookinf.Profile.GetAvailableChaptersCount(_vip);

            EndChapterWindowTF.ChildImg("DarkBackground").color = new Color(0f, 0f, 0f, 1f);

            string   _targ1 = string.Empty;
            string   _targ2 = string.Empty;

            // VIP players get 2 diamonds and others get 1; a reopened window always shows 1.
            int      _rew    = ShopInfo.GetVIPSubscriptionState() && !_reopen ? 2 : 1;

            Text _txt  = EndChapterWindowTF.ChildTxt("Text2");
            _txt.fontSize = 24;
            _txt.alignment = TextAnchor.UpperCenter;
            _txt.verticalOverflow = VerticalWrapMode.Overflow;
            _txt.rectTransform.anchoredPosition3D = new Vector3(6.5f, -26f, -2f);

            RectTransform _timer_block = EndChapterWindowTF.ChildRTF("TimerBlock");
            _timer_block.gameObject.SetActive(false);

            EndChapterWindowTF.Find("BecomeVIPButtonRight").gameObject.SetActive(false);
            // Continue is hidden at the end of the book, where there is no next chapter.
            EndChapterWindowTF.Find("ContinueButtonRight").gameObject.SetActive(!end_of_book);

            // At the end of the book, the book is finished, the chapter counter is advanced, and
            // the diamond icon is hidden.
            if ( end_of_book )
            {
                DC.FinishBook();

                string _book_name = GameController.instance.LocalizC.GetBookName(BookID);
                _targ1 = string.Format(Localiz.Native("Вы завершили историю\n{0}\n\nВаша награда: "), _book_name) + _rew +
                         Localiz.Native(" алмаз.");

                _targ2 = String.Empty;
                EndChapterWindowTF.ChildTxt("Text1").alignment = TextAnchor.UpperCenter;
                EndChapterWindowTF.ChildImg("DiamondIcon").enabled = false;

                GameController.instance.AskAboutPushTrigger(GameController.AskAboutPushTypeE.NewBooks);

                DC.IncCurrentChapter();
            }
            else
            {
                _targ1 = Localiz.Native("Вы завершили\nЭпизод " + _ch_n + "\n\nВаша награда: ") + _rew;
                _targ2 = GameController.instance.LocalizC.GetBookChapterDescription(BookID, _ch_n);
                // When the finished chapter is the last one available, the VIP button takes the
                // place of Continue.
                if ( _ch_n == _avch )
                {
                    //подсунуть кнопку "стать випом" и таймер от серва
                    EndChapterWindowTF.Find("BecomeVIPButtonRight").gameObject.SetActive(true);
                    EndChapterWindowTF.Find("ContinueButtonRight").gameObject.SetActive(false);

                    Text _text_ptf = EndChapterWindowTF.Find("BecomeVIPButtonRight").Find("Button").ChildTxt("Text");

                    DateTime _bookreset = _bookinf.Profile.GetNextUpdateDate(_vip);

                    // VIP players see the update timer on the button, which does nothing (type 0)
                    // and loses its bounce animation. Others see the timer block and a "become
                    // VIP" button of type 1.
                    if ( _vip )
                    {
                        string _s = LocalizController.instance.GetLocalizedBookUpdateTimer(_bookreset, true);
                        _text_ptf.text = _s;
                        BecomeVIPButtonHandlerType = 0;

                        BounceButtonAnim _bb = EndChapterWindowTF.Find("BecomeVIPButtonRight").gameObject.GetComponent<BounceButtonAnim>();
                        if ( _bb != null )
                        {
                            _bb.ReturnToStartLS();
                            Destroy(_bb);
                        }
                    }
                    else
                    {
                        // Shrinks and truncates the description so that it fits above the timer
                        // block.
                        _timer_block.gameObject.SetActive(true);
                        _txt.rectTransform.anchoredPosition3D = new Vector3(6.5f, -42.5f, -2f);
                        _txt.fontSize = 22;
                        _txt.verticalOverflow = VerticalWrapMode.Truncate;

                        string _fcl = Localiz.G("TimerToNextChapterFullText");
                        _fcl = string.Format(_fcl, LocalizController.instance.GetLocalizedBookUpdateTimerVariant2(_bookreset));
                        _timer_block.ChildTxt("Text").text = _fcl;

                        _text_ptf.text = Localiz.Native("Стать VIP!");
                        BecomeVIPButtonHandlerType = 1;
                    }
                }
            }

            EndChapterWindowTF.ChildRTF("DiamondIcon").anchoredPosition = new Vector2(140f, 62f);
            EndChapterWindowTF.ChildRTF("DiamondIcon").sizeDelta = new Vector2(43.7f, 46.3f);

            EndChapterWindowTF.ChildTxt("Text1").text = _targ1;
            EndChapterWindowTF.ChildTxt("Text2").text = _targ2;

            // Hides the close button after chapter 1 when the server flag is on, the player has
            // keys and this is the player's first story.
            if ( GameController.instance.ServerM.JSONData.AB_HideExitButtonBetween1And2Chapters && _ch_n == 1 ) 
            {
                if ( GameController.instance.DataC.Keys > 0 && BookID == GameController.instance.DataC.Data.Stats.PlayerFirstStory )
                {
                    EndChapterWindowTF.Find("SmallButtonLeft").gameObject.SetActive(false);
                }
            }

            EndChapterWindowTF.Find("SmallButtonLeft").Find("Button").ChildTxt("Text").text    = Localiz.G("InBookEndChapterCloseButton");
            EndChapterWindowTF.Find("ContinueButtonRight").Find("Button").ChildTxt("Text").text = Localiz.G("InBookEndChapterNCButton");

            // Books unlocked with diamonds show no key price. The padding spaces keep the label
            // text clear of where the key icon was.
            if ( _bookinf.UnlockingForDiamonds )
            {
                Transform _ncb_tf = EndChapterWindowTF.Find("ContinueButtonRight").Find("Button");
                _ncb_tf.ChildTxt("Amount").text = string.Empty;
                _ncb_tf.ChildImg("KeyIcon").enabled = false;
                
                _ncb_tf.ChildTxt("Text").text = "              " + Localiz.G("InBookEndChapterNCButton");
            }

            // Finishing and rewarding happen only on the first showing, so reopening the window
            // cannot grant the reward twice.
            if ( !_reopen )
            {
                DC.FinishCurrentChapter();
                ChangeCurrencies(_rew, 0);
            }
        }

        // Runs even when the window itself was skipped, so the end-of-chapter hook and the rate
        // and social triggers still fire.
        if ( !_reopen )
        {
            AIReader.Instance.EndChapterOrFinishJumpHandler();

            GameController.instance.AskAboutRateTrigger();
            GameController.instance.AskAboutSocialTrigger();
        }

    }

    /// <summary>
    /// Only type 1 (a non-VIP player on the last available chapter) opens the VIP screen.
    /// </summary>
    public void BecomeVIPButtonHandler()
    {
        if ( BecomeVIPButtonHandlerType == 1 )
        {
            DC.OpenVIP();
        }
    }

    /// <summary>
    /// Closing the end-of-chapter window also closes the book.
    /// </summary>
    public void HideEndChapterWindow()
    {
        UnlockEscapeHandler();

        EndChapterWindowTF.gameObject.SetActive(false);
        DC.CloseBook(true);
    }

    /// <summary>
    /// The next non-choice fragment shows the reputation notice and uses the largest plate.
    /// </summary>
    public void SetNextDFragKarmaNotice()
    {
        ApplyKarmaNoticeToNextDialogFrag = true;
    }

    //EndChapterWindowTF
    public void ContinueChapterEndWindow()
    {

        // The body runs as the callback given to ActionThroughCheckingInternet. Without keys, on a
        // book not unlocked by diamonds, it opens the key purchase window for one key and no
        // choice. Otherwise it logs the continuation, closes the book, loads the next chapter and
        // closes the window.
        GameController.instance.ActionThroughCheckingInternet(() =>
                                                              {
                                                              AvailableBookInfo _bookinf     = GameController.instance.ServerM.getBookInfoByID(BookID);

                                                              int _keys = (int)GameController.instance.DataC.Keys;

                                                              // The diamond-unlock flag bypasses the key check
                                                              // entirely.
                                                              if ( _keys < 1 && !_bookinf.UnlockingForDiamonds ) //если у нас нет ключей
                                                              {
                                                              ShowBuyPremiumWindow(false, -1, 1);
                                                              }
                                                              else
                                                              {
                                                              AnalyticsC.Instance.SendMCSPlayerContinuedBook("" + BookID, DC.GetCurrentChapterN());

                                                              DC.CloseBook();
                                                              LoadNextChapter();
                                                              UnlockEscapeHandler();
                                                              EndChapterWindowTF.gameObject.SetActiveRecursively(false);
                                                              }
                                                              }, true);
    }

    /// <summary>
    /// Reopens the pre-book screen for this book and asks it to load the next chapter.
    /// </summary>
    public void LoadNextChapter()
    {
        GameController _gc = GameController.instance;
        _gc.MenuUI.PreBookUI.Open(BookID, true);
        _gc.MenuUI.PreBookUI.LoadNextChapter(false);
    }

    /// <summary>
    /// Applies the change to the stored data, then refreshes the displayed values.
    /// </summary>
    public void ChangeCurrencies(int _diamonds, int _keys)
    {
        GameController.instance.DataC.ChangeCurrencies(_diamonds, _keys, true);
        DC.SyncCurrenciesValues();
    }

    /// <summary>
    /// Returns the layer sprites of a character from bottom to top: Base, optional Hair, Emotions,
    /// clothes and optional Weapon. _look_n -1 means story mode, where the clothes variation comes
    /// from the flow variable; 0 to 2 is a look-selection preview. Names starting with "Sec_"
    /// return a single sprite.
    /// </summary>
    public List<Sprite> BuildCharacterSpritesList(AJMetaCharacterData _ch, string _emotion, int _look_n = -1)
    {
        List<Sprite> _rl = new List<Sprite>();

        // Characters whose atlas name contains "Sec_" are drawn from one sprite without layers.
        if ( _ch.BaseNameInAtlas.Contains("Sec_") )
        {
            _rl.Add(BC.GetCharacterSprite(_ch.BaseNameInAtlas));
            return _rl;
        }

        string        _clothes_variable = string.Empty;
        int                   _ch_variation     = 0;

        // In story mode, the variation is the global "Clothes.<ClothesVariableName>" value when
        // that variable exists, and 0 otherwise.
        if ( _look_n == -1 )
        {
            _clothes_variable = _ch.ClothesVariableName;
            if ( DC.FlowPlayer.IsGlobalVariableExist("Clothes." + _clothes_variable) )
            {
                _ch_variation     = DC.FlowPlayer.GetVariableValueByName("Clothes." + _clothes_variable);
            }
        }
        else if ( BookID == "Kondotieri_1" )
        {
            _ch_variation     =  2;
        }

        // Custom clothes names apply only while previewing clothes (mode 1). Otherwise
        // GetClothesNames uses the stored clothes pick.
        string[] _cn = GetClothesNames(_ch.BaseNameInAtlas, _look_n != -1 && ChooseLookMode == 1 ? _look_n : -1);

        string _prefix = BC.Meta.SpritePrefix;
        List<string> _parts = new List<string>();
        _prefix += _ch.BaseNameInAtlas + "_";
        _parts.Add("Base");

        // The hair layer is "Hair" plus the previewed index plus one during hair selection, and
        // the saved pick plus one otherwise: LookChoosedHair 1 gives "Hair2".
        if ( _ch.BaseNameInAtlas == "Main" && BC.Meta.CustomHairCount > 0 )
        {
            if ( ChooseLookMode == 0 )
            {
                _parts.Add("Hair" + (_look_n + 1));
            }
            else
            {
                _parts.Add("Hair" + (LookChoosedHair + 1));
            }
        }

        // Falls back to the Standart emotion layer when the requested emotion sprite is missing.
        if ( BC.IsCharacterSpriteExist(_prefix + "Emotions_" + _emotion) ) //fixed emotions
        {
            _parts.Add("Emotions_" + _emotion);
        }
        else
        {
            _parts.Add("Emotions_Standart");
        }

        // Tries the clothes at the current variation first. The fallback mode from the meta
        // decides how other variations are searched.
        string _clothes_str = BC.IsCharacterClothesExist(_prefix, _ch_variation, _cn);
        if ( !string.IsNullOrEmpty(_clothes_str) )
        {
            _parts.Add(_clothes_str); //primary
        }
        else
        {
            // Mode 1 steps one variation down, treats 1 as 0, then searches upward until a match
            // is found or the last name index is reached. For example, variation 2 missing becomes
            // 1, then 0, and 0 is tried first.
            if ( BC.Meta.UndefinedClothesFuncVariant == 1 )
            {
               if ( _ch_variation > 0 )
               {
                    _ch_variation--;
               }

               if ( _ch_variation == 1 )
               {
                     _ch_variation = 0;
               }

               _clothes_str = BC.IsCharacterClothesExist(_prefix, _ch_variation, _cn);
               while ( _ch_variation < ( _cn.Length - 1 ) && string.IsNullOrEmpty(_clothes_str) )
               {
                   _ch_variation++;
                   _clothes_str = BC.IsCharacterClothesExist(_prefix, _ch_variation, _cn);
               }
               if ( !string.IsNullOrEmpty(_clothes_str) )
               {
                     _parts.Add(_clothes_str);
               }
               else
               {
                     Debug.LogError("clothes aren't exist");
               }
            }
            else
            {
               // Other modes restart the search from variation 0. When nothing matches, an error
               // is logged and no clothes layer is added.
               _ch_variation = 0;
               _clothes_str = BC.IsCharacterClothesExist(_prefix, _ch_variation, _cn);
               while ( _ch_variation < ( _cn.Length - 1 ) && string.IsNullOrEmpty(_clothes_str) )
               {
                   _ch_variation++;
                   _clothes_str = BC.IsCharacterClothesExist(_prefix, _ch_variation, _cn);
               }
               if ( !string.IsNullOrEmpty(_clothes_str) )
               {
                   _parts.Add(_clothes_str);
               }
               else
               {
                   Debug.LogError("clothes aren't exist");
               }
            }
        }

        // The weapon layer is added only for variations 0 and 2, after any fallback has changed
        // the variation, and only when the sprite exists.
        if ( BC.Meta.ExceptionsWeaponLayer )
        {
            if ( _ch_variation == 0 || _ch_variation == 2 )
            {
                if ( BC.IsCharacterSpriteExist(_prefix + "Weapon") )
                {
                    _parts.Add("Weapon");
                }
            }

        }

        // Every part name gets the "<prefix><atlas name>_" prefix, for example "Base" becomes
        // "<SpritePrefix>Main_Base".
        for ( int i = 0; i < _parts.Count; i++ )
        {
            _rl.Add(BC.GetCharacterSprite(_prefix + _parts[i]));
        }

        return _rl;
    }

    /// <summary>
    /// Returns the clothes sprite names indexed by variation. Paradise_1 replaces entries 0 and 3
    /// for the main hero with the customized outfit, for example "Standart2" and "Standart2_Blood"
    /// for look index 1.
    /// </summary>
    public string[] GetClothesNames(string _ch, int _look_n)
    {
        List<string> _cn = new List<string>(BC.Meta.ClothesSpriteNames.ToArray());

        // Metas with fewer than two names fall back to "0" through "4", so there are always at
        // least five entries in that case.
        if ( BC.Meta.ClothesSpriteNames.Count < 2 )
        {
            _cn = new List<string> { "0", "1", "2", "3", "4" };
        }

        bool _cloth_1 = ( BookID == "Paradise_1" );

        // Writes to index 3, so a meta list of two or three names would throw here.
        if ( BC.Meta.CustomClothesCount > 0 && _ch == "Main" && _cloth_1 )
        {
            string _cch = "Standart";
            if ( _look_n != -1 )
            {
                _cch += ( _look_n + 1 );
            }
            else
            {
                _cch += ( LookChoosedClothes + 1 );
            }

            _cn[0] = _cch;
            _cn[3] = ( _cch + "_Blood" );
        }

        return _cn.ToArray();
    }

    /// <summary>
    /// Starts typing the text into the label and activates the smallest plate that fits the text
    /// length. The label is then placed on that plate. With limits [100, 200, 300] and factor 0.8
    /// (thresholds 80, 160, 240), a 150-character text gets plate 1 and a 260-character text falls
    /// to plate 3, or to the last plate when no Huge plate exists.
    /// </summary>
    public void FillFlexibleTextBlock(string _text, Text _label, Transform _plates_parent, bool _karma_notice)
    {
        if ( CurrentTextType != null )
        {
            StopCoroutine(CurrentTextType);
        }

        _label.fontSize = BC.Meta.UITextBlockFontSize;
        string _karma_notice_text = _karma_notice ? "<color=#fff><i>(Ваша репутация повлияла на это событие)</i></color>\n\n" : string.Empty;

        // Kept so that CheckFinalizationBuildingDialogFrag can show the full text at once.
        FinalizeTextTyping = () =>
                             {
                             _label.text = (_karma_notice_text + _text);
                             };

        // When AIReader.Instance.isActive() is true, the text is shown at once without typing.
        if ( !AIReader.Instance.isActive() )
        {
            CurrentTextType = StartCoroutine(PlayText(_label, _text, _karma_notice_text));
        }
        else
        {
            FinalizeTextTyping();
        }

        GameObject     _gbu = _plates_parent.Find("BackgroundSmall").gameObject;
        GameObject     _mdu = _plates_parent.Find("BackgroundMedium").gameObject;
        GameObject     _bbu = _plates_parent.Find("BackgroundBig").gameObject;

        List<GameObject> _plates = new List<GameObject>();
        _plates.Add(_gbu);
        _plates.Add(_mdu);
        _plates.Add(_bbu);

        if ( _plates_parent.Find("BackgroundHuge") != null )
        {
            _plates.Add(_plates_parent.Find("BackgroundHuge").gameObject);
        }

        int _optimal_ui = 3;
        // Thresholds are scaled by 0.9 for Paradise_1 and by 0.8 otherwise, then rounded.
        int[] _lims = BC.Meta.UITextPlateLimits.ToArray();

        int             _text_length = _text.Length;
        if ( BC.Meta.UIPaintFirstLetterInRedException )
        {
            _text_length -= 22;
        }

        // The first threshold above the length wins; if none is above it, plate 3 stays selected.
        for ( int i = 0; i < _lims.Length; i++ )
        {
            int _lim = Mathf.RoundToInt(_lims[i] * ( BC.Meta.UniqueID == "Paradise_1" ? 0.9f : 0.8f ));
            if ( _text_length < _lim )
            {
                _optimal_ui = i;
                break;
            }
        }

        // The reputation notice adds text, so it always takes the largest plate.
        if ( _karma_notice )
        {
            _optimal_ui = 3;
        }

        // Clamped for parents without a BackgroundHuge plate, where index 3 becomes 2.
        if ( _optimal_ui >= _plates.Count )
        {
            _optimal_ui = _plates.Count - 1;
        }

        RectTransform _txt_rt = null;

        for ( int i = 0; i < _plates.Count; i++ )
        {
            _plates[i].SetActive( _optimal_ui == i );
            if ( _optimal_ui == i )
                _txt_rt    = _plates[i].GetComponent<RectTransform>();
        }

        // The label takes the plate's position, is raised by half the offset and gets the plate
        // height minus the offset: a 300-unit plate with offset 40 gives a 260-unit label raised
        // by 20.
        if ( _txt_rt != null )
        {
            float _y_offset = BC.Meta.UITextPlateOffset;

            _label.rectTransform.position    = _txt_rt.position;
            _label.rectTransform.localPosition = _label.rectTransform.localPosition + new Vector3(0, _y_offset / 2f, 0);

            Vector3 _new_size_delta = _label.rectTransform.sizeDelta;
            _new_size_delta.y                 = _txt_rt.sizeDelta.y - _y_offset;
            _label.rectTransform.sizeDelta    = _new_size_delta;
            _label.alignment                  = TextAnchor.MiddleCenter;
        }
    }

    /// <summary>
    /// Replaces the layer objects under _ch_root with one SpriteRenderer per sprite, using the
    /// captured standard position and scale. Every sprite must be non-null, because its name
    /// becomes the name of the layer object.
    /// </summary>
    public void FillChPentagon(Transform _ch_root, Sprite[] _sprites)
    {
        // Destroy is deferred to the end of the frame, so old and new layers exist together until
        // then.
        for ( int i = 0; i < _ch_root.childCount; i++ )
        {
            Destroy(_ch_root.GetChild(i).gameObject);
        }

        for ( int i = 0; i < _sprites.Length; i++ )
        {
            Transform _layer_tf = new GameObject(_sprites[i].name).transform;
            _layer_tf.parent = _ch_root;

            Vector3 _lp = ChStansartLP;
            // Later layers get a more negative z (-2, -3, -4, ...), so each one is placed in front
            // of the one before it.
            _lp.z = -( i + 2 );
            _layer_tf.localPosition = _lp;
            _layer_tf.localScale = ChStansartLS;

            SpriteRenderer _sr = _layer_tf.gameObject.AddComponent<SpriteRenderer>();
            // Explicit sorting order is set only during look selection. In story mode, layers keep
            // the default order and rely on z.
            if ( ChooseLookMode != -1 )
            {
                _sr.sortingOrder = 2 + i;
            }
            _sr.sprite = _sprites[i];
        }
    }

    /// <summary>
    /// Hides the tap area, the three text blocks and both character roots. A location change and
    /// the fade divider call it.
    /// </summary>
    public void HideDialogueFragments()
    {
        ContinueHandlerWrapper.SetActive(false);
        MainHeroBlockTF.gameObject.SetActive(false);
        SecondHeroBlockTF.gameObject.SetActive(false);
        TellerBlockTF.gameObject.SetActive(false);
        MainCharacterRoot.gameObject.SetActiveRecursively(false);
        SecondCharacterRoot.gameObject.SetActiveRecursively(false);
    }

    /// <summary>
    /// Shows one line of dialogue. The speaker is the narrator when its atlas name is "Teller", the
    /// main hero when it equals DC.GetMainPersonID(), and the second speaker otherwise. During the
    /// location wait, the build is postponed; a new speaker slides in for 0.3 seconds before the
    /// text appears. _end_handler runs once the blocks are shown.
    /// </summary>
    public void ShowDialogueFragment(string _dname, AJMetaCharacterData _ch, EChEmotion _emotion, string _text, bool _choice = false, Action _end_handler = null)
    {
        if ( BuildDialogFragCoroutine != null )
        {
            StopCoroutine(BuildDialogFragCoroutine);
        }

        Action _build_frag = () =>
                             {
                             // A narrator that asks a choice uses the main hero choice block
                             // without a name plate.
                             bool _teller             = _ch.BaseNameInAtlas == "Teller";
                             bool _main_hero          = _ch.BaseNameInAtlas == DC.GetMainPersonID();
                             bool _second_hero        = !( _teller || _main_hero );
                             bool _teller_choice_mode = _teller && _choice;

                             ContinueHandlerWrapper.SetActive(true);
                             MainHeroBlockTF.gameObject.SetActive(false);
                             SecondHeroBlockTF.gameObject.SetActive(false);
                             TellerBlockTF.gameObject.SetActive(false);
                             MainCharacterRoot.gameObject.SetActiveRecursively(_main_hero);
                             SecondCharacterRoot.gameObject.SetActiveRecursively(_second_hero);

                             if ( !_teller )
                             {
                             if ( _main_hero )
                             {
                             MainCharacterEmHex.sprite = EmotionHexagons[(int)_emotion];
                             FillChPentagon(MainCharacterSpriteRoot, BuildCharacterSpritesList(_ch, _emotion.ToString()).ToArray());
                             }
                             else
                             {
                             SecondCharacterEmHex.sprite = EmotionHexagons[(int)_emotion];
                             FillChPentagon(SecondCharacterSpriteRoot, BuildCharacterSpritesList(_ch, _emotion.ToString()).ToArray());
                             }

                             SetDynamicLocationBaseOffset(_main_hero);
                             }

                             // When the meta flag is on, wraps the first character in a red color
                             // tag: "Hello" becomes "<color=#e85959>H</color>ello". Strings of
                             // length 0 or 1 are returned unchanged.
                             Func<string, string> _paint_first_letter = (string _str) =>
                             {
                             if ( !BC.Meta.UIPaintFirstLetterInRedException )
                             {
                             return _str;
                             }

                             if ( _str != null && _str.Length > 1 )
                             {
                             return "<color=#e85959>" + _str[0] + "</color>" + _str.Substring(1);
                             }

                             return _str;
                             };

                             // Activates exactly one text layout and fills it. It is the final
                             // step of the fragment, reached either at the end of the slide-in or
                             // at once.
                             Action _show_blocks = () =>
                             {
                             MainHeroBlockTF.gameObject.SetActiveRecursively(_main_hero || _teller_choice_mode);
                             MainHeroTextBlockTF.gameObject.SetActiveRecursively(_main_hero && !_choice);
                             MainHeroChoiceBlockTF.gameObject.SetActiveRecursively(( _main_hero && _choice ) || _teller_choice_mode);
                             SecondHeroBlockTF.gameObject.SetActiveRecursively(_second_hero);
                             TellerBlockTF.gameObject.SetActiveRecursively(_teller && !_teller_choice_mode);

                             // Removes that one color tag and every closing color tag before the
                             // first letter is painted.
                             _text = _text.Replace("<color=#ff351aff>", string.Empty).Replace("</color>", string.Empty);
                             _text = _paint_first_letter(_text);

                             // Choice prompts never take the notice, so the flag survives until
                             // the next plain line.
                             bool _karma_notice = ApplyKarmaNoticeToNextDialogFrag && !_choice;
                             if ( _karma_notice )
                             {
                             ApplyKarmaNoticeToNextDialogFrag = false;
                             }

                             if ( _teller && !_teller_choice_mode )
                             {
                             FillFlexibleTextBlock(_text, TellerTextLabel, TellerBlockTF, _karma_notice);
                             }
                             else if ( _main_hero || _teller_choice_mode )
                             {
                             if ( _choice )
                             {
                             MainHeroChoiceTextLabel.text     = _text;
                             MainHeroChoiceTextLabel.fontSize = BC.Meta.UITextBlockFontSize;
                             }
                             else
                             {
                             FillFlexibleTextBlock(_text, MainHeroSimpleTextLabel, MainHeroTextBlockTF.Find("Backgrounds"), _karma_notice);
                             }

                             // In narrator choice mode, the name plate (the label's parent) is
                             // hidden instead of filled.
                             if ( _teller_choice_mode )
                             {
                             MainHeroNameLabel.transform.parent.gameObject.SetActive(false);
                             }
                             else
                             {
                             MainHeroNameLabel.text = _paint_first_letter(_dname);
                             }
                             }
                             else
                             {
                             // Digits and hyphens are stripped from the second speaker's name:
                             // "Guard-2" becomes "Guard".
                             _dname = Regex.Replace(_dname, "[\\d-]", string.Empty);
                             SecondHeroNameLabel.text = _paint_first_letter(_dname);
                             FillFlexibleTextBlock(_text, SecondHeroTextLabel, SecondHeroBlockTF.Find("Backgrounds"), _karma_notice);
                             }

                             // BuildDialogEntries passes its line builder here, so the choice
                             // lines appear only after the prompt block is shown.
                             if ( _end_handler != null )
                             {
                             _end_handler();
                             }

                             // AIReader is notified here only for plain lines; choices notify from
                             // the line builder.
                             if ( !_choice )
                             {
                             AIReader.Instance.DFHasBeenShownHandler();
                             }
                             };

                             Transform _main_5agnle_tf = MainCharacterRoot.Find("5Agnle");
                             Transform _sec_5agnle_tf  = SecondCharacterRoot.Find("5Agnle");
                             Transform _5agnle_tf      = _main_hero ? _main_5agnle_tf : _sec_5agnle_tf;

                             // The slide-in plays only for a non-narrator speaker who differs from
                             // the last speaker, and only when AIReader is inactive.
                             if ( !_teller && CurChID != _ch.BaseNameInAtlas && !AIReader.Instance.isActive() )
                             {
                             List<RT_UIAnimComb> _anims = new List<RT_UIAnimComb>();

                             Action<float> _anim_func = (float p) =>
                             {
                             // At p = 0 the pentagon is at half scale and 400 units off to its
                             // side (left for the main hero, right for the second speaker). At p =
                             // 1 it is back at its rest transform.
                             _5agnle_tf.localScale    = ( _main_hero ? Main5AngleLS : Sec5AngleLS ) * ( 0.5f + p * 0.5f );
                             _5agnle_tf.localPosition = ( _main_hero ? Main5AngleLP : Sec5AngleLP ) + new Vector3(400f * ( _main_hero ? -1f : 1f ), 0f, 0f) * ( 1f - p );
                             };

                             // A tap during the slide-in calls this to snap to the rest pose and
                             // show the blocks.
                             FinalizeBuildingDialogFrag = () =>
                             {
                             _anim_func(1f);
                             _show_blocks();
                             };

                             _anims.Add(new RT_UIAnimComb((float p) => { _anim_func(p); }, 0f, 0.3f));

                             WhildeBuildingDialogFrag = true;
                             // The blocks are shown and the flag cleared once the 0.3-second
                             // animation completes.
                             BuildDialogFragCoroutine = StartCoroutine(AnimHelper.PlanAnimCombination(_anims, () =>
                             {
                             _show_blocks();
                             WhildeBuildingDialogFrag = false;
                             }));
                             }
                             else
                             {
                             // No animation is pending on this path, so the handles are cleared
                             // and the blocks are shown at once.
                             BuildDialogFragCoroutine   = null;
                             FinalizeBuildingDialogFrag = null;
                             _show_blocks();
                             }

                             // Updated as soon as the build starts, so a second line by the same
                             // speaker does not replay the slide-in.
                             CurChID = _ch.BaseNameInAtlas;
                             };

        // The build is postponed by the remaining location wait plus 0.1 seconds. The action is
        // stored so that a tap can run it sooner.
        if ( ChangeLocationTimer > 0f )
        {
            Debug.Log("ChangeLocationTimer > 0f");
            ChangeLocationWaitingCor = StartCoroutine(GameController.instance.DelaySmth(_build_frag, ChangeLocationTimer + 0.1f));
            ChangeLocationWaitingAct = _build_frag;
        }
        else
        {
            _build_frag();
        }
    }

    /// <summary>
    /// Reveals text by drawing the unrevealed tail in a fully transparent color, so the wrapping
    /// and plate size stay the same while typing. The notice prefix appears at once because the
    /// counter starts past it.
    /// </summary>
    private IEnumerator PlayText(Text _textc, string _text, string _karma_notice_text)
    {
        WhildeTypeingText = true;

        // The counter starts past the notice and, when the first-letter flag is on, 25 characters
        // further.
        int _total_chars_counter = _karma_notice_text.Length;
        if ( BC.Meta.UIPaintFirstLetterInRedException )
        {
            _total_chars_counter += 25;
        }

        int _total_chars_count = _text.Length + _karma_notice_text.Length;
        string _whole_text = _karma_notice_text + _text;

        while ( _total_chars_counter < _total_chars_count )
        {
            // Advances about 150 characters per second: at 60 frames per second, RoundToInt(2.5)
            // gives 2 characters per frame.
            _total_chars_counter += Mathf.RoundToInt(150f * Time.deltaTime);
            if ( _total_chars_counter >= _total_chars_count )
            {
                _total_chars_counter = _total_chars_count;
                _textc.text = _whole_text;
                break;
            }

            // Within the last 5 characters the flag is cleared, so
            // CheckFinalizationBuildingDialogFrag no longer treats typing as skippable, while the
            // coroutine still completes the text.
            if ( _total_chars_count - _total_chars_counter < 5 && WhildeTypeingText )
            {
                WhildeTypeingText = false;
            }

            // Shows the revealed head normally and the rest with color alpha 00.
            _textc.text = string.Format("{0}<color=#00000000>{1}</color>", _whole_text.Substring(0, _total_chars_counter),
                                        _whole_text.Substring(_total_chars_counter, _total_chars_count - _total_chars_counter));
            // Waits one frame's duration between steps.
            yield return new WaitForSeconds(Time.deltaTime);
        }
    }

    /// <summary>
    /// Hides both pattern lines and releases the current choice lines, so that pending pointer
    /// callbacks find a null ChoiceUIStruct and do nothing.
    /// </summary>
    public void ClearDialogEntries()
    {
        ChoiceEntryPattern.gameObject.SetActive(false);
        SecondChoiceEntryPattern.gameObject.SetActive(false);

        if ( ChoiceUIStruct != null )
        {
            ChoiceUIStruct.Destroy();
        }
        ChoiceUIStruct = null;
    }

    /// <summary>
    /// Writes the remaining seconds into the choice timer label.
    /// </summary>
    public void UpdateTimer(int _timer)
    {
        ChoiceTimerValueLabel.text = _timer.ToString();
    }

    /// <summary>
    /// Returns the sprite of a choice button for a choice type and state. For books other than
    /// Paradise_1 the state index drops by one: Idle (1) reads index 0. Only Paradise_1 ever
    /// requests Blocked. Types beyond the known ones map to CurrenciesChoices[_type - 1], or to the
    /// regular set when out of range.
    /// </summary>
    public Sprite GetChoiceSpriteState(int _type, ESpriteState _state)
    {
        int _n = (int)_state;

        if ( BookID != "Paradise_1" )
        {
            _n--;
        }

        if ( _type == (int)EChoiceEntryType.WithKeyPrice )
        {
            return KeyChoice.States[_n];
        }
        else if ( _type == (int)EChoiceEntryType.WithTicketsPrice )
        {
            return PremiumChoice.States[_n];
        }
        else if ( _type == (int)EChoiceEntryType.Simple )
        {
            return RegularChoice.States[_n];
        }
        else
        {
            // An extra currency at list position k gets type k - 1 from BuildDialogEntries, so it
            // reads CurrenciesChoices[k - 2], which is that same currency's set after the first
            // two are removed.
            return _type - 1 < CurrenciesChoices.Length ? CurrenciesChoices[_type-1].States[_n] : RegularChoice.States[_n];
        }
    }

    /// <summary>
    /// Currency names in UI order, read fresh from the meta on each call.
    /// </summary>
    public string[] GetBookCurrencies()
    {
        return BC.Meta.CurrenciesInOrderOfUI.ToArray();
    }

    /// <summary>
    /// Shows a choice: the prompt goes through ShowDialogueFragment in choice mode, and its end
    /// handler clones one line per entry from PatternLine1. While a location wait is running, the
    /// whole build is postponed like a fragment.
    /// </summary>
    public void BuildDialogEntries(DialogChoice _choice)
    {
        string _root_tech_id = _choice.RootTechID;

        // The entry array and ChoiceUIStruct are created when this runs, not when
        // BuildDialogEntries is called.
        Action _create_choice_block = () =>
                                      {
                                      ChoiceEntry[] _entries = _choice.Entries;
                                      int _count          = _choice.Entries.Length;
                                      ChoiceUIStruct = new ChoiceUIData();
                                      bool _choice_contains_premium = false;

                                      Action _create_choice_block_after_translated = () =>
                                      {
                                      ChoiceEntryPattern.gameObject.SetActive(true);

                                      for ( int i = 0; i < 3; i++ )
                                      {
                                      // 2 entries activate index 0, 3 entries index 1 and 4
                                      // entries index 2.
                                      ChoicesBackgrounds[i].SetActive(i == ( _count - 2 ));
                                      }

                                      //generating choicelines
                                      for ( int i = 0; i < _count; i++ )
                                      {
                                      ChoiceEntry _ce = _entries[i];

                                      RectTransform _curline = Instantiate(ChoiceEntryPattern.gameObject)
                                                               .GetComponent<RectTransform>();
                                      _curline.parent     = ChoiceEntryPattern.parent;
                                      _curline.localScale = ChoiceEntryPattern.localScale;

                                      Vector3 _oldpos = ChoiceEntryPattern.localPosition;
                                      // Line i is placed ChoiceLineOffset * i below the pattern,
                                      // and named by its index.
                                      _oldpos.y           -= ChoiceLineOffset * i;
                                      _curline.localPosition = _oldpos;
                                      _curline.name           = i.ToString();

                                      Transform _lockf  = _curline.Find("LockIcon");
                                      Image     _plate  = _curline.Find("Background").gameObject.GetComponent<Image>();
                                      Text      _label  = _plate.transform.Find("PhraseText").gameObject
                                                          .GetComponent<Text>();
                                      Text      _price_label = _plate.transform.Find("ResCountText").gameObject
                                                              .GetComponent<Text>();

                                      string _txtc = _ce.Text;
                                      // Replaces "pname" and "Pname" with the saved player name.
                                      _txtc        = _txtc.Replace("pname", DC.GetPlayerName()).Replace("Pname", DC.GetPlayerName());
                                      _label.text   = _txtc;

                                      _label.fontSize                = BC.Meta.UIChoiceBlockFontSize;
                                      _label.horizontalOverflow = HorizontalWrapMode.Wrap;

                                      Vector3 _new_sd = _label.rectTransform.sizeDelta;
                                      // Priced lines get a narrower label, 290 units instead of
                                      // 380, leaving room for the price.
                                      _new_sd.x             = ( _ce.Type == EChoiceEntryType.Simple ? 380f : 290f );
                                      _label.rectTransform.sizeDelta     = _new_sd;

                                      int _choice_type;
                                      bool _blocked_state = false;

                                      List<ChoiceInteractableOject> _outer_tf = new List<ChoiceInteractableOject>();

                                      if ( _ce.Type == EChoiceEntryType.Simple )
                                      {
                                      //now doesn't block for zero res
                                      _choice_type            =  (int)EChoiceEntryType.Simple;
                                      _price_label.text        = string.Empty;
                                      }
                                      else
                                      {
                                      int _price;
                                      string _price_currency;

                                      List<string> _currencies = new List<string>( GetBookCurrencies() );

                                      if ( _ce.Type == EChoiceEntryType.WithCondition )
                                      {
                                      _price = ((ChoiceEntryWithCondition)_ce).CompareDisplayValue;
                                      _price_currency = ( (ChoiceEntryWithCondition)_ce ).CompareCurrency.ToLower();
                                      }
                                      else
                                      {
                                      _price = ((ChoiceEntryWithPrice)_ce).PriceValue;
                                      _price_currency = ((ChoiceEntryWithPrice)_ce).PriceCurrency.ToLower();                                     
                                      }

                                      // A currency at list index 0 maps to the key button type and
                                      // index 1 to the premium type; any other index k maps to
                                      // type k - 1.
                                      int _cidx  = _currencies.IndexOf( _price_currency );

                                      if ( _cidx == 0 )
                                      {
                                      _choice_type = (int)EChoiceEntryType.WithKeyPrice;
                                      }
                                      else if ( _cidx == 1 )
                                      {
                                      _choice_type = (int)EChoiceEntryType.WithTicketsPrice;
                                      }
                                      else
                                      {
                                      _choice_type = _cidx - 1;
                                      }

                                      if ( _choice_type == (int)EChoiceEntryType.WithTicketsPrice )
                                      {
                                      _choice_contains_premium = true;
                                      }

                                      // A line is blocked when its condition failed or its price
                                      // is not covered. Blocking needs a non-negative type.
                                      bool _ep = ( _ce.Type == EChoiceEntryType.WithCondition ) ? ( (ChoiceEntryWithCondition)_ce ).CompareResult : ( (ChoiceEntryWithPrice)_ce ).EnoughResources;
                                      if ( !_ep && _choice_type >= 0 )
                                      {
                                      _blocked_state = true;
                                      }

                                      _price_label.text = _price.ToString();
                                      }

                                      // Only Paradise_1 has a blocked button sprite; other books
                                      // show blocked lines with the idle sprite plus the lock
                                      // icon.
                                      Sprite _targ = GetChoiceSpriteState(_choice_type, ( BookID == "Paradise_1" && _blocked_state ) ? ESpriteState.Blocked : ESpriteState.Idle);
                                      _plate.sprite = _targ;
                                      _lockf.gameObject.SetActive(_blocked_state);

                                      if ( _blocked_state && OverrridedBlockedChoiceTextColor )
                                      {
                                      _label.color = BlockedChoiceTextColor;
                                      }

                                      // Kondotieri_1 frames blocked lines with the blocked frame
                                      // and premium lines with the premium frame, and hides the
                                      // frame otherwise. Standardized books toggle the BlockedBack
                                      // image instead.
                                      if ( BookID == "Kondotieri_1" )
                                      {
                                      Image _fr = _curline.Find("Frame").gameObject.GetComponent<Image>();

                                      if ( _blocked_state )
                                      {
                                      _fr.sprite = BlockedChoiceFrame.States[0];
                                      }
                                      else
                                      {
                                      if ( _choice_type == (int)EChoiceEntryType.WithTicketsPrice )
                                      {
                                      _fr.sprite = PremiumChoiceFrame.States[0];
                                      }
                                      else
                                      {
                                      _fr.enabled = false;
                                      }
                                      }
                                      }
                                      else
                                      {
                                      if ( StandartizedUI )
                                      {
                                      GameObject _fr = _plate.transform.Find("BlockedBack").gameObject;
                                      _fr.SetActive(_blocked_state);
                                      }
                                      }

                                      // Once a premium-priced line has been seen in this choice,
                                      // the premium choice analytics are sent with a currency
                                      // snapshot.
                                      if ( _choice_contains_premium )
                                      {
                                      Dictionary<string, int> _cs = DC.GetCurrenciesSnapshot();
                                      AnalyticsC.Instance.RegisterPremiumChoiceAnalyze(BookID, BC.Meta.Version.BinVersion, _root_tech_id, _cs);
                                      }

                                      EventTrigger TR = _curline.gameObject.AddComponent<EventTrigger>();

                                      // A per-iteration copy of i, so that each line's callbacks
                                      // refer to their own index.
                                      int _n = i;

                                      // Clicking through ChoiceUIEntry calls
                                      // DC.ChooseChoiceEntryHandler with this line's index.
                                      ChoiceUIEntry _r = new ChoiceUIEntry(_curline.gameObject, _outer_tf, () =>
                                                                                                           {
                                                                                                           DC.ChooseChoiceEntryHandler(_n);
                                                                                                           });

                                      // Pointer down shows the pressed state and pointer up
                                      // returns to idle, so the visual state follows the finger.
                                      EventTrigger.Entry _press = new EventTrigger.Entry();
                                      _press.eventID = EventTriggerType.PointerDown;
                                      _press.callback.AddListener((eventData) =>
                                                                  {
                                                                      if ( ChoiceUIStruct != null )
                                                                      {
                                                                      ChoiceUIStruct.SetState(_n, ChoiceEntryUIState.Pressed);
                                                                      }
                                                                  });
                                      TR.triggers.Add(_press);

                                      EventTrigger.Entry _exit = new EventTrigger.Entry();
                                      _exit.eventID = EventTriggerType.PointerUp;
                                      _exit.callback.AddListener((eventData) =>
                                                                 {
                                                                      if ( ChoiceUIStruct != null )
                                                                      {
                                                                      ChoiceUIStruct.SetState(_n, ChoiceEntryUIState.Idle);
                                                                      }
                                                                 });
                                      TR.triggers.Add(_exit);

                                      EventTrigger.Entry _move = new EventTrigger.Entry();
                                      _move.eventID = EventTriggerType.PointerEnter;
                                      // Entering a line while the button is held shows it as
                                      // pressed; entering otherwise shows it as idle.
                                      _move.callback.AddListener((eventData) =>
                                                                 {
                                                                      if ( ChoiceUIStruct != null )
                                                                      {
                                                                      ChoiceUIStruct.SetState(_n, Input.GetMouseButton(0) ? ChoiceEntryUIState.Pressed : ChoiceEntryUIState.Idle);
                                                                      }
                                                                 });
                                      TR.triggers.Add(_move);

                                      EventTrigger.Entry _click = new EventTrigger.Entry();
                                      _click.eventID = EventTriggerType.PointerClick;
                                      // The click is routed through ChoiceUIStruct.Choose rather
                                      // than the handler directly.
                                      _click.callback.AddListener((eventData) =>
                                                                  {
                                                                      if ( ChoiceUIStruct != null )
                                                                      {
                                                                      ChoiceUIStruct.Choose();
                                                                      }
                                                                  });
                                      TR.triggers.Add(_click);

                                      ChoiceUIStruct.AddChoice(_r);
                                      }

                                      // The timer shows only for timed choices.
                                      ChoiceTimerBlock.gameObject.SetActiveRecursively(_choice.Type == EDialogChoiceType.WithTimer);

                                      // The patterns are hidden after cloning, so only the
                                      // generated lines stay visible.
                                      ChoiceEntryPattern.gameObject.SetActive(false);
                                      SecondChoiceEntryPattern.gameObject.SetActive(false);

                                      AIReader.Instance.ChoiceHasBeenShownHandler( true, _root_tech_id, DC.GetLastPointSnapshot(), _count );
                                      };

                                      string _name;

                                      AJMetaCharacterData _dtcd = _choice.SpeakerData;
                                      string              _spn  = _dtcd.BaseNameInAtlas;
                                      // The name rule uses the main person id rather than the
                                      // speaker's atlas name. When that id is "Main", the saved
                                      // player name is shown.
                                      _spn = DC.GetMainPersonID();

                                      if ( _spn == "Main" )
                                      {
                                      _name = DC.GetPlayerName();
                                      }
                                      else
                                      {
                                      _name = _choice.SpeakerLocalizedName;
                                      }

                                      // The line builder is passed as the end handler, so it runs
                                      // once the prompt block is shown.
                                      ShowDialogueFragment(_name, _dtcd, EChEmotion.Standart, _choice.MenuText, true, _create_choice_block_after_translated);
                                      };

        // Uses the same postponement as ShowDialogueFragment: the remaining wait plus 0.1 seconds,
        // with the action stored for a skip.
        if ( ChangeLocationTimer > 0 )
        {
            Debug.Log("ChangeLocationTimer > 0f");
            ChangeLocationWaitingCor = StartCoroutine(
                GameController.instance.DelaySmth( _create_choice_block, ChangeLocationTimer + 0.1f ));
            ChangeLocationWaitingAct = _create_choice_block;
        }
        else
        {
            _create_choice_block();
        }

    }

    /// <summary>
    /// Sets the background sprite. Intro calls return right after. The first real change in a book
    /// only clears the first-change flag. Every later change hides the dialogue and starts a
    /// 1.5-second wait, unless AIReader is active.
    /// </summary>
    public void ChangleLocation(string _aid, bool _intro = false)
    {
        Debug.Log("ChangleLocation " + _aid);
        LocationImage.sprite = null;
        LocationImage.sprite = BC.GetLocationImage(_aid);

        if ( _intro )
        {
            return;
        }

        // The first location of a book appears without hiding anything or waiting.
        if ( FirstLocationChanginInBook )
        {
            FirstLocationChanginInBook = false;
        }
        else
        {
            HideDialogueFragments();
            if ( !AIReader.Instance.isActive() )
            {
                ChangeLocationTimer = 1.5f;
            }
        }
    }

    /// <summary>
    /// Runs SkipChangeLocationWaiting 0.1 seconds later, through DelaySmth.
    /// </summary>
    public void SkipChangeLocationWaitingWithDelay()
    {
        StartCoroutine(GameController.instance.DelaySmth(() => { SkipChangeLocationWaiting(); }, 0.1f));
    }

    /// <summary>
    /// Ends the location wait at once: it stops the pending delay and runs the stored build action
    /// a single time.
    /// </summary>
    public void SkipChangeLocationWaiting()
    {
        ChangeLocationTimer = 0f;
        if ( ChangeLocationWaitingCor != null )
        {
            StopCoroutine(ChangeLocationWaitingCor);
        }
        if ( ChangeLocationWaitingAct != null )
        {
            ChangeLocationWaitingAct();
            ChangeLocationWaitingAct = null;
        }
    }

    /// <summary>
    /// Shows the warning block, children included.
    /// </summary>
    public void ShowConsequencesBlock()
    {
        ConsequencesBlock.gameObject.SetActiveRecursively(true);
    }

    public void HideConsequencesBlock()
    {
        ConsequencesBlock.gameObject.SetActiveRecursively(false);
    }

    /// <summary>
    /// Shows a popup for a resource change, using sprite IncrResPlateSprites[_res_id]. Popups stack
    /// upward and each lasts 3 seconds. A negative id, or missing setup, shows nothing.
    /// </summary>
    public void ShowIncreaseResourcesBlock(int _res_id, int _value)
    {
        if ( IncResEvents == null || IncreaseResBlockPattern == null )
        {
            return;
        }

        Debug.Log("ShowInvreaseResourcesBlock " + _res_id);

        if ( _res_id < 0 )
        {
            return;
        }

        RectTransform _plate = IncreaseResBlockPattern.DuplicateTF();
        Image _prt = _plate.gameObject.GetComponent<Image>();
        _prt.sprite = IncrResPlateSprites[_res_id];
        Text _vtt = _plate.ChildTxt("Value");
        // Positive values get a "+": 5 shows "+5", while -3 and 0 show as "-3" and "0".
        _vtt.text =   ( _value > 0 ? "+" : string.Empty ) + _value;

        // With two popups already on screen, the new one is placed 80 units higher.
        if ( IncResEvents.Count > 0 )
        {
            _plate.anchoredPosition = _plate.anchoredPosition + new Vector2(0, 40 * IncResEvents.Count);
        }

        _plate.gameObject.SetActiveRecursively(true);
        IncResEvents.Add(new IncreaseResEvent(_plate, 3f));
    }

    /// <summary>
    /// Per-frame driver for the parallax (only while the book is open), the fade divider, the
    /// notification timer, the resource popups, debug keys and the location wait.
    /// </summary>
    public void Update()
    {
        if ( BookIsOpened )
        {
            UpdateDynamicLocation();
        }

        UpdateSubchapterDivider();

        if ( NotificationTimer > 0f )
        {
            NotificationTimer -= Time.deltaTime;
            if ( NotificationTimer <= 0f )
            {
                HideNotification();
            }
        }

        if ( IncResEvents != null )
        {
            if ( IncResEvents.Count > 0 )
            {
                List<int> _rm = new List<int>();

                // Scans from the newest popup. At most one expired popup is destroyed and removed
                // per frame; timers after it in the scan are not decremented that frame.
                for ( int i = IncResEvents.Count - 1; i >= 0; i-- )
                {
                    IncResEvents[i].Timer -= Time.deltaTime;
                    if ( IncResEvents[i].Timer <= 0f )
                    {
                        GameObject.Destroy(IncResEvents[i].PlateTF.gameObject);
                        _rm.Add(i);
                        break;
                    }
                }

                if ( _rm.Count > 0 )
                {
                    for ( int i = 0; i < _rm.Count; i++ )
                    {
                        IncResEvents.RemoveAt(_rm[i]);
                    }
                }
            }
        }

        // With debug mode on, E opens the chapter end window and R ends the current chapter.
        if ( GameController.instance.IsDBGModeActive() && Input.GetKeyUp(KeyCode.E) )
        {
            ShowChapterEndWindow();
        }

        if ( GameController.instance.IsDBGModeActive() && Input.GetKeyUp(KeyCode.R) )
        {
            DC.EndCurrentChapter();
        }

        //unblock skip
        if ( ChangeLocationTimer > 0f )
        {
            // A mouse release skips the wait while the timer is below 2.5, which always holds for
            // the 1.5 value set by ChangleLocation.
            if ( ChangeLocationTimer < 2.5f )
            {
                if ( Input.GetMouseButtonUp(0) )
                {
                    SkipChangeLocationWaiting();
                }

            }
            // Counts down even after a skip has set the timer to 0, which then leaves it slightly
            // negative, still not above zero.
            ChangeLocationTimer -= Time.deltaTime;
        }
        
    }
}
