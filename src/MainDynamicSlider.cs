/*
 * Runs a wrapping carousel of offer plates with a row of dot indicators and a white dot marking
 * the current plate. Launch picks the sprite set and plate count, destroys any earlier plates and
 * dots, and then builds three plates: previous, current and next. Update counts down the
 * click-guard timers, auto-advances the carousel after 2.5 seconds idle, and polls FingerCheck so
 * the plates follow a drag. FingerUp turns the drag into a Slide, which animates from the drag
 * position and then recycles one plate. GeneratedPlatesStartPos is the rest layout that both
 * dragging and animation offset from.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MainDynamicSlider : MonoBehaviour {
    public GameObject RootGO;
    public RectTransform PlatesRoot, PlatePattern;
    public RectTransform WhitePointTF, BlackPointPatternTF;
    public Sprite[] CarouselFreePlates, CarouselPremiumPlates;

    List<GameObject> DuplicatedBlackPoints;
    /// <summary>
    /// Spacing between indicator dots in anchored units; the dot row is centred on the pattern
    /// dot's x.
    /// </summary>
    float BlackPointOffset = 10.5f;

    bool IsActive = false;
    bool AboutVIPSubscriptionMode;
    int CurrentPlateIndex = 0;
    /// <summary>
    /// Direction of the last finished slide (-1, 0 or 1); RegenerateSliderPlates reads it once and
    /// resets it to 0.
    /// </summary>
    int LastPerfomedOffset = 0;

    float SlideshowTimer = 0;
    /// <summary>
    /// After the first build this holds three plates in the order previous, current, next.
    /// </summary>
    List<RectTransform> GeneratedPlates;
    List<Vector2> GeneratedPlatesStartPos;
    Coroutine SlideCoroutine;

    public bool FingerActive;
    Vector2 FingerStartPos;
    Vector2 FingerLastPos;
    /// <summary>
    /// Horizontal drag distance in plate units; it is negative when the finger moved left, and
    /// Slide continues the animation from it.
    /// </summary>
    float ForcedOffset = 0;

    List<Sprite> PlatesSprites;
    int PlatesCount;

    float AfterSlideTimer = 0;

    /// <summary>
    /// Set when a press lands during a slide animation, so FingerClick can decide whether to
    /// swallow the click that follows.
    /// </summary>
    bool BlockSlideHappened;
    float BlockSlideHappenedTimer;

    public void Launch(bool _subscription_mode) {
        IsActive = true;
        AboutVIPSubscriptionMode = _subscription_mode;

        if (AboutVIPSubscriptionMode) {
            PlatesCount = 5;
        }
        else {
            PlatesCount = 2;
        }

        if (AboutVIPSubscriptionMode) {
            PlatesSprites = new List<Sprite>(CarouselFreePlates);
            // Removing index 4 and decrementing the count needs at least five sprites in
            // CarouselFreePlates.
            if (ShopInfo.HasPlayerEverHadSubscription()) {
                PlatesSprites.RemoveAt(4);
                PlatesCount--;
            }
        }
        else {
            PlatesSprites = new List<Sprite>(CarouselPremiumPlates);
        }

        // Clearing the earlier plates and dots lets Launch be called repeatedly without stacking
        // duplicates.
        if (GeneratedPlates != null) {
            for (int i = 0; i < GeneratedPlates.Count; i++) {
                Destroy(GeneratedPlates[i].gameObject);
            }
        }

        if (DuplicatedBlackPoints != null) {
            for (int i = 0; i < DuplicatedBlackPoints.Count; i++) {
                Destroy(DuplicatedBlackPoints[i]);
            }
        }

        DuplicatedBlackPoints = new List<GameObject>();
        GeneratedPlates = new List<RectTransform>();

        CurrentPlateIndex = 0;
        LastPerfomedOffset = 0;
        ForcedOffset = 0;

        SlideshowTimer = 0;

        // The pattern stays hidden; each duplicate is activated on its own.
        PlatePattern.gameObject.SetActiveRecursively(false);

        RegenerateSliderPlates();
        UpdateWhitePointPosition();
    }

    public void FingerDown() {
        // Presses during an animation start no drag; the one-second timer decays in Update and is
        // checked by FingerClick.
        if (SlideCoroutine != null) {
            BlockSlideHappened = true;
            BlockSlideHappenedTimer = 1;
            return;
        }
        FingerActive = true;
        FingerStartPos = Input.mousePosition;
        FingerLastPos = FingerStartPos;
    }

    public void FingerUp() {
        Debug.Log("FingerUp");

        if (!FingerActive)
            return;
        FingerActive = false;

        if (ForcedOffset != 0) {
            // Example: plate width 600 and ForcedOffset -90 give a ratio of 0.15, which is above
            // 0.1, so the left drag becomes Slide(1) to the next plate. Anything at or below 0.1
            // eases back with Slide(0).
            float _ratio = Mathf.Abs(ForcedOffset) / GetPlateWidth();
            if (_ratio > 0.1f) {
                Slide(ForcedOffset < 0 ? (1) : (-1));
            }
            else {
                Slide(0);
            }
            // Blocks FingerClick for 0.2 seconds so that releasing a drag is not also treated as a
            // tap.
            AfterSlideTimer = 0.2f;
        }
    }

    public void FingerCheck() {
        if (FingerActive) {
            Vector2 _pos = Input.mousePosition;
            if (_pos != FingerLastPos) {
                // Finger travel as a fraction of screen width is mapped onto plate width. On a
                // 1080-wide screen, 540 pixels gives 0.5, which moves the plates half a plate
                // width.
                float _ratio = Mathf.Abs(_pos.x - FingerStartPos.x) / Screen.width;
                float _width = GetPlateWidth();
                if (_ratio > 0.01f) {
                    ForcedOffset = _width * _ratio * (_pos.x < FingerStartPos.x ? -1 : 1);
                    MoveAllPlatesFromStartOffset(ForcedOffset);
                }
                else {
                    ForcedOffset = 0;
                }
                FingerLastPos = _pos;
            }
        }
    }

    float GetPlateWidth() {
        return PlatePattern.sizeDelta.x;
    }

    void UpdateWhitePointPosition() {
        Vector2 _pos = WhitePointTF.anchoredPosition;
        // Example: with 5 plates the first dot sits 2 × 10.5 = 21 left of the pattern, so index 2
        // lands exactly on the pattern x.
        _pos.x = (BlackPointPatternTF.anchoredPosition.x - ((PlatesCount - 1) * BlackPointOffset) / 2) + BlackPointOffset * CurrentPlateIndex;
        WhitePointTF.anchoredPosition = _pos;
    }

    void MoveAllPlatesFromStartOffset(float _offset) {
        for (int i = 0; i < GeneratedPlates.Count; i++) {
            RectTransform _plate = GeneratedPlates[i];
            _plate.anchoredPosition = GeneratedPlatesStartPos[i] + new Vector2(_offset, 0);
        }
    }

    void Slide(int _offset) {
        List<RT_UIAnimComb> _anims = new List<RT_UIAnimComb>();

        float _width = GetPlateWidth();

        // The index wraps, so -1 from 0 goes to the last plate and +1 from the last plate goes to
        // 0.
        CurrentPlateIndex = CurrentPlateIndex + _offset;
        if (CurrentPlateIndex < 0) {
            CurrentPlateIndex = PlatesCount - 1;
        }
        else if (CurrentPlateIndex > PlatesCount - 1) {
            CurrentPlateIndex = 0;
        }

        bool _white_point_moved = false;

        _anims.Add(new RT_UIAnimComb((float p) => {
            float _percentage = Easings.Interpolate(p, Easings.Functions.QuadraticEaseOut);
            if (_offset != 0) {
                // This covers only the distance the drag left over. With width 600, ForcedOffset
                // -90 and _offset 1, it ends at -90 - 510 = -600, exactly one plate to the left.
                MoveAllPlatesFromStartOffset(ForcedOffset + (_width - Mathf.Abs(ForcedOffset)) * _percentage * -(_offset));
            }
            else {
                MoveAllPlatesFromStartOffset(ForcedOffset - (ForcedOffset) * _percentage);
            }

            // The white dot jumps once, when the eased progress first passes halfway.
            if (_percentage > 0.5f && !_white_point_moved) {
                UpdateWhitePointPosition();
                _white_point_moved = true;
            }
        }, 0, 0.5f));

        // On completion, the plates are recycled before the drag state is cleared. Clearing
        // SlideCoroutine re-enables presses and the automatic slideshow.
        SlideCoroutine = StartCoroutine(AnimHelper.PlanAnimCombination(_anims, () => {
            LastPerfomedOffset = _offset;
            RegenerateSliderPlates();

            ForcedOffset = 0;
            SlideshowTimer = 0;
            SlideCoroutine = null;
        }));
    }

    void RegenerateSliderPlates() {
        // The neighbours wrap around the ends. With only 2 plates, the previous and next
        // neighbours are the same sprite index.
        int _pre_index = CurrentPlateIndex - 1;
        int _post_index = CurrentPlateIndex + 1;
        if (_pre_index < 0) {
            _pre_index = PlatesCount - 1;
        }
        if (_post_index > PlatesCount - 1) {
            _post_index = 0;
        }

        int[] _indexes = new int[] { _pre_index, CurrentPlateIndex, _post_index };

        // First build: the plates sit at -width, 0 and +width from the pattern's position, and one
        // dot is duplicated per plate.
        if (GeneratedPlates.Count == 0) {
            for (int i = 0; i < _indexes.Length; i++) {
                RectTransform _plate = HelpUI.DuplicateTF(PlatePattern);
                _plate.gameObject.SetActiveRecursively(true);
                _plate.anchoredPosition += new Vector2((i - 1) * PlatePattern.sizeDelta.x, 0);
                FillPlate(_indexes[i], _plate);
                GeneratedPlates.Add(_plate);
            }

            BlackPointPatternTF.gameObject.SetActive(true);
            float X = BlackPointPatternTF.anchoredPosition.x;
            X -= ((PlatesCount - 1) * BlackPointOffset) / 2;
            for (int i = 0; i < PlatesCount; i++) {
                RectTransform _obj = HelpUI.DuplicateTF(BlackPointPatternTF);
                Vector2 _pos = _obj.anchoredPosition;
                _pos.x = X + i * BlackPointOffset;
                _obj.anchoredPosition = _pos;
                DuplicatedBlackPoints.Add(_obj.gameObject);
                _obj.SetSiblingIndex(BlackPointPatternTF.GetSiblingIndex());
            }
            BlackPointPatternTF.gameObject.SetActive(false);
        }
        else {
            // After a left slide the plates rest at -2w, -w and 0. The far-left plate is destroyed
            // and a new plate is appended at +w, which restores the three-slot layout; a right
            // slide mirrors this. A zero slide recycles nothing.
            if (LastPerfomedOffset != 0) {
                RectTransform _plate = HelpUI.DuplicateTF(PlatePattern);
                _plate.gameObject.SetActiveRecursively(true);
                _plate.anchoredPosition = _plate.anchoredPosition + new Vector2((LastPerfomedOffset == -1 ? -1 : 1) * PlatePattern.sizeDelta.x, 0);
                FillPlate(_indexes[LastPerfomedOffset == -1 ? 0 : 2], _plate);
                if (LastPerfomedOffset == -1) {
                    Destroy(GeneratedPlates[2].gameObject);
                    GeneratedPlates.RemoveAt(2);
                    GeneratedPlates.Insert(0, _plate);
                }
                else {
                    Destroy(GeneratedPlates[0].gameObject);
                    GeneratedPlates.RemoveAt(0);
                    GeneratedPlates.Add(_plate);
                }
            }
        }

        // The rest positions are recaptured so the next drag or animation starts from the recycled
        // layout.
        GeneratedPlatesStartPos = new List<Vector2>();
        for (int i = 0; i < GeneratedPlates.Count; i++) {
            GeneratedPlatesStartPos.Add((GeneratedPlates[i].anchoredPosition));
        }

        LastPerfomedOffset = 0;
    }

    public void FingerClick() {
        if (AfterSlideTimer > 0)
            return;

        // After a press during an animation, the click is ignored once the timer has decayed below
        // 0.8, meaning more than 0.2 seconds have passed since that press.
        if (BlockSlideHappened) {
            BlockSlideHappened = false;
            if (BlockSlideHappenedTimer < 0.8f) {
                BlockSlideHappenedTimer = 0;
                return;
            }
        }

        Debug.Log("FingerClick");

        // Taps open the VIP window only in subscription mode; otherwise they do nothing past the
        // log.
        if (AboutVIPSubscriptionMode) {
            SoundC.Play(GameSoundE.M_DefaultClick);
            GameController.instance.MenuUI.VIPUI.Open(EVIPWindowReferer.MainScreen);
        }
    }

    void FillPlate(int _index, RectTransform _plate) {
        // Localization keys use 1-based plate numbers; for example, index 0 reads
        // "VIPSubsriptionOfferTitle1".
        string _index_as_str = (_index + 1).ToString();
        _plate.gameObject.GetComponent<Image>().sprite = PlatesSprites[_index];
        if (AboutVIPSubscriptionMode) {
            HelpUI.ChildTxt(_plate, "OfferTitle").text = LocalizController.instance.GetGeneralDictString("VIPSubsriptionOfferTitle" + _index_as_str);
            HelpUI.ChildTxt(_plate, "OfferDescription").text = LocalizController.instance.GetGeneralDictString("VIPSubsriptionOfferDescription" + _index_as_str);
        }
        else {
            HelpUI.ChildTxt(_plate, "OfferTitle").text = string.Empty;
            HelpUI.ChildTxt(_plate, "OfferDescription").text = string.Empty;
        }
    }

    void Update() {
        if (IsActive) {
            if (BlockSlideHappenedTimer > 0) {
                BlockSlideHappenedTimer -= Time.deltaTime;
            }
            if (AfterSlideTimer > 0) {
                AfterSlideTimer -= Time.deltaTime;
            }
            // The slideshow timer runs only while there is no drag and no animation, and Slide's
            // completion resets it.
            if (!FingerActive && SlideCoroutine == null) {
                SlideshowTimer += Time.deltaTime;
                if (SlideshowTimer > 2.5f) {
                    SlideshowTimer = 0;
                    Slide(1);
                }
            }
            FingerCheck();
        }
    }

    /// <summary>
    /// Stop only halts Update's timers, slideshow and drag polling; the plates and dots remain in
    /// place.
    /// </summary>
    public void Stop() {
        IsActive = false;
    }
}

/// <summary>
/// Holds fields only and has no behaviour.
/// </summary>
public class UINearestBookTimer {
    public bool WaitingUserExitBook;
    public float CheckTimer;
    public DateTime UpdateTime;
    public Text TxtComp;
}
