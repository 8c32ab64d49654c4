/*
 * Builds and runs the shop panel. Open copies a template list, lays out the premium, diamond and
 * key blocks by VIP state, fills the item grids from Purchaser data and scrolls the view. Close
 * removes the copy and sends the behaviour stats gathered since opening. Update adds up the time
 * spent open and, while a cooldown is showing, refreshes the free-diamond plate each second. The
 * free-diamond flow checks the connection and the daily count and end time in save data, plays a
 * rewarded video and credits one diamond.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ShopUIController : MonoBehaviour
{
    /// <summary>
    /// Daily cap on free diamonds from rewarded videos; the remaining count, the limit check and
    /// the remaining-count message all subtract from it.
    /// </summary>
    public const int BONUS_DIAMONDS_COUNT = 8;
    
    public GameObject RootGO;
    public Sprite[] ShopItemsSprites;
    public RectTransform BackRootTF;
    public RectTransform VIP_RootRTF;
    public ScrollRect ScrollRectObj;
    
    private RectTransform BonusDiamondPlate;
    /// <summary>
    /// Seconds until the plate next refreshes. Update counts it down only while it is positive, and
    /// UpdateFreeDiamondPlate sets it to 1 to keep a countdown running or to -1 to stop it.
    /// </summary>
    private float BonusDiamondTimer;
    
    private RectTransform ContentRoot;
    private RectTransform CloseButtonBackTF;
    /// <summary>
    /// Both are taken in GenerateList; OnScrollChanged measures scroll travel against
    /// ContentRootInitPos and moves the back button away from CloseButtonBackInitPos.
    /// </summary>
    private Vector2 CloseButtonBackInitPos;
    private Vector2 ContentRootInitPos;
    
    private RectTransform HeadLineTF;
    private RectTransform FirstPremiumBlockTF;
    private RectTransform DiamondsBlockTF;
    private RectTransform SecondPremiumBlockTF;
    private RectTransform KeysBlockTF;
    /// <summary>
    /// The visible clone of BackRootTF. It is null once the layout is destroyed, and while it is
    /// null OnScrollChanged leaves the back button alone.
    /// </summary>
    private RectTransform GeneratedList;
    
    private GameController GC;
    private MenuUIController MenuUIC;
    
    private bool OpenState;
    private bool RecordUIValues;
    /// <summary>
    /// Holds the diamond block and key block positions, the ContentRoot size and the clone position
    /// from the first GenerateList only, so later rebuilds apply the VIP shift to those originals
    /// instead of adding to an earlier shift.
    /// </summary>
    private Vector2[] RecordedUIValues;
    
    
    
    
    public void Open(bool _diamonds)
    {
        SoundC.Play(GameSoundE.M_OpenShopClick);
        
        GC   = GameController.instance;
        MenuUIC = this.gameObject.GetComponent<MenuUIController>();

        RootGO.SetActiveRecursively(true);
        GenerateList();
        
        // Analytics and fresh behaviour stats start only when the shop was closed, so Reload,
        // which calls Open while the shop is open, neither resends the opening event nor resets
        // the stats.
        if (!OpenState)
        {
            SendOpeningDataToAnalytics();
            ShopInfo.UserBehaviourInShop = new WhatUserDidInTheShop();
        }
        
        OpenState = true;
        
        // True scrolls to the top (normalized position 1), and false scrolls to the bottom.
        StartCoroutine(ScrollToCR(_diamonds ? 1 : 0));
    }


    
    private IEnumerator ScrollToCR(float _value)
    {
        yield return new WaitForEndOfFrame();
        
        ScrollRectObj.verticalNormalizedPosition = _value;
    }

    
    
    public void Reload()
    {
        // While closed there is nothing to rebuild; otherwise the old clone is removed and Open
        // rebuilds it at the top.
        if (!OpenState)
            return;
        
        DestroyActiveItemsGrid();
        Open(true);
    }
    

    
    private void SendOpeningDataToAnalytics()
    {
        SaveLoadSystem sls = GameController.instance.DataC;
        // The saved counter is incremented before it is copied, so the first opening reports 1.
        sls.Data.Stats.TotalShopOpeningsCount++;
        
        OpenShopUserStats stats = new OpenShopUserStats();
        stats.OpenedFromMenu      = sls.Data.Stats.LastShopOpeningWasFromMenu ? 1 : 0;
        stats.LastOpenedChapter   = sls.Data.Stats.LastOpenedChapterN;
        stats.LastOpenedStory     = sls.Data.Stats.LastOpenedStoryID;
        stats.LastPhraseTechID    = sls.Data.Stats.LastPhraseTechId;
        stats.TotalChaptersCount  = sls.Data.Stats.TotalChaptersCount;
        stats.TotalShopOpenings   = sls.Data.Stats.TotalShopOpeningsCount;
        stats.DiamondsCount       = (int)sls.Diamonds;
        stats.KeysCount           = (int)sls.Keys;
        
        AnalyticsC.Instance.SendOpenShopPanelEvent(stats);
    }



    public bool isOpened()
    {
        return OpenState;
    }


    
    public void Close()
    {
        OpenState = false;
        
        // The pre-book flow resumes only when the last opening did not come from the menu.
        if (!GC.DataC.Data.Stats.LastShopOpeningWasFromMenu)
            GC.MenuUI.PreBookUI.ContinueHandler(true);
        
        RootGO.SetActiveRecursively(false);
        DestroyActiveItemsGrid();
        
        // Clearing the stats after sending them makes the closed event go out once per opening.
        if (ShopInfo.UserBehaviourInShop != null)
        {
            AnalyticsC.Instance.SendClosedShopEvent(ShopInfo.UserBehaviourInShop);
            ShopInfo.UserBehaviourInShop = null;
        }
        
        SoundC.Play(GameSoundE.M_CloseOrReturnClick);
    }


    
    private void GenerateList()
    {
        if (GeneratedList != null)
            Destroy(GeneratedList.gameObject);
        
        // All work is done on a copy of BackRootTF, which is then hidden, so edits such as
        // destroying the premium blocks never touch the template.
        GeneratedList = HelpUI.DuplicateTF(BackRootTF);
        
        HeadLineTF = HelpUI.ChildRTF(GeneratedList, "HeadLine");
        FirstPremiumBlockTF = HelpUI.ChildRTF(GeneratedList, "FirstPremiumBlock");
        DiamondsBlockTF = HelpUI.ChildRTF(GeneratedList, "GemsGridBackground");
        SecondPremiumBlockTF = HelpUI.ChildRTF(GeneratedList, "SecondPremiumBlock");
        KeysBlockTF = HelpUI.ChildRTF(GeneratedList, "KeysGridBackground");
        
        BonusDiamondPlate = DiamondsBlockTF.Find("GridParent").Find("WatchAd").gameObject.GetComponent<RectTransform>();
        
        CloseButtonBackTF = HelpUI.ChildRTF(GeneratedList, "BackButtonBack");
        CloseButtonBackInitPos = CloseButtonBackTF.anchoredPosition;
        
        ContentRoot = BackRootTF.parent.gameObject.GetComponent<RectTransform>();
        ContentRootInitPos = ContentRoot.anchoredPosition;
        
        
        if (!RecordUIValues)
        {
            RecordedUIValues = new Vector2[] {DiamondsBlockTF.anchoredPosition, KeysBlockTF.anchoredPosition,
                                                ContentRoot.sizeDelta, GeneratedList.anchoredPosition};
            RecordUIValues = true;
        }
        
        
        BackRootTF.gameObject.SetActive(false);
        
        
        bool have_vip = ShopInfo.GetVIPSubscriptionState();
        float delta_y = 0.0f;
        
        if (have_vip)
        {
            // With VIP, both premium blocks are destroyed and the rest moves up. The diamond block
            // rises by the first block's height and the key block by both heights, the content
            // shrinks by the sum, and the clone shifts by half of it. For example, heights of 300
            // and 200 move diamonds by 300 and keys by 500, shrink the content by 500 and shift
            // the list by 250.
            delta_y = FirstPremiumBlockTF.sizeDelta.y;
            DiamondsBlockTF.anchoredPosition = RecordedUIValues[0] + new Vector2(0, delta_y);
            
            delta_y += SecondPremiumBlockTF.sizeDelta.y;
            KeysBlockTF.anchoredPosition = RecordedUIValues[1] + new Vector2(0, delta_y);
            
            Destroy(FirstPremiumBlockTF.gameObject);
            Destroy(SecondPremiumBlockTF.gameObject);
            
            ContentRoot.sizeDelta = RecordedUIValues[2] - new Vector2(0, delta_y);
            GeneratedList.anchoredPosition = RecordedUIValues[3] - new Vector2(0, delta_y/2.0f);
        }
        else
        {
            // Without VIP, each premium icon gets a click handler that opens the VIP window, and
            // both blocks share one localized title.
            GameObject[] vip_buttons = new GameObject[] {FirstPremiumBlockTF.Find("PremiumIcon").gameObject,
                                                            SecondPremiumBlockTF.Find("PremiumIcon").gameObject};
            
            foreach (GameObject obj in vip_buttons)
            {
                ShopItemStates states = obj.AddComponent<ShopItemStates>();
                states.SetOpenHandler(delegate()
                {
                    ShowVIP_Window();
                });
            }
            
            Text title_first = HelpUI.ChildTxt(FirstPremiumBlockTF, "PremiumTitle");
            
            string title_text = Localiz.G("ShopPremiumBlockTitle");
            
            HelpUI.ChildTxt(SecondPremiumBlockTF, "PremiumTitle").text = title_text;
            title_first.text = title_text;
            
            HelpUI.ChildTxt(FirstPremiumBlockTF, "PremiumDescription").text  = Localiz.G("ShopPremiumBlockDescription");
            HelpUI.ChildTxt(SecondPremiumBlockTF, "PremiumDescription").text = Localiz.G("ShopPremiumBlockDescriptionеTickets");
        }
        
        
        // The first child of each block is the grid that holds its ItemPattern.
        BuildItemsGrid(DiamondsBlockTF.GetChild(0), true);
        BuildItemsGrid(KeysBlockTF.GetChild(0), false);
        
        InitFreeDiamondPlate();
    }
    
    
    
    
    public void OnScrollChanged()
    {
        // A scroll counts only after half a second in the shop, and it is recorded once per
        // opening.
        if (ShopInfo.UserBehaviourInShop != null && !ShopInfo.UserBehaviourInShop.PlayerScrolled && ShopInfo.UserBehaviourInShop.Duration > 0.5f)
            ShopInfo.UserBehaviourInShop.PlayerScrolled = true;
        
        if (GeneratedList != null)
            CloseButtonBackTF.anchoredPosition = CloseButtonBackInitPos - new Vector2(0, ContentRoot.anchoredPosition.y - ContentRootInitPos.y);
    }
    

    
    public void Update()
    {
        if (OpenState && ShopInfo.UserBehaviourInShop != null)
            ShopInfo.UserBehaviourInShop.Duration += Time.deltaTime;
        
        if (OpenState && BonusDiamondTimer > 0)
        {
            BonusDiamondTimer -= Time.deltaTime;
            
            // When the countdown expires it is rearmed to one second first, so that
            // UpdateFreeDiamondPlate can set it to -1 once diamonds are available again.
            if (BonusDiamondTimer <= 0)
            {
                BonusDiamondTimer = 1.0f;
                UpdateFreeDiamondPlate();
            }
        }
    }



    private void BuildItemsGrid(Transform _root_tf, bool _diamonds)
    {
        // ItemPattern itself becomes item 0 and is cloned for the others. Each item is placed from
        // the pattern's starting position on a grid with steps of 153.4 across and 230 down.
        Transform child = _root_tf.Find("ItemPattern") ;
        float first_pos_x  = child.localPosition.x;
        float first_pos_y  = child.localPosition.y;
        
        float shift_x = 153.4f;
        float shift_y = 230.0f;
        
        int icon_id_start    = _diamonds ? 0 : 5;
        // Diamonds build five items and use sprites 0 to 4; keys build three items and use sprites
        // starting at 5.
        int global_id_finish = _diamonds ? 5 : 3;
        EShopSection section = _diamonds ? EShopSection.Diamonds : EShopSection.Keys;
        
        Purchaser pur = ShopInfo.GetPurchaserComp();
        
        for (int i = 0 ; i < global_id_finish ; i++)
        {
            InAppData item = pur.GetItemData(section, i);
            
            Transform new_item;
            
            if (i == 0)
                new_item = child;
            else
                new_item = HelpUI.DuplicateTFtoNewParent(child).transform;
            
            if (i != 0)
                first_pos_x += shift_x;
            
            // For diamonds, x steps back three columns and y drops one row at item 2. This gives
            // x0 and x0+153.4 on the first row and x0-153.4, x0 and x0+153.4 on the second. Keys
            // stay in one row at x0, x0+153.4 and x0+306.8.
            if (i == (_diamonds ? 2 : 3))
            {
                first_pos_x -= (shift_x * 3.0f);
                first_pos_y -= shift_y;
            }
            
            HelpUI.ChildTxt(new_item, "Title").text = LocalizController.instance.GetShopItemName(section, i).ToUpper();
            HelpUI.ChildTxt(new_item, "NewAmount").text = item.NewCount.ToString();
            
            Debug.Log(item.OldCount + " " + item.NewCount);
            
            // The old amount and its red line appear only when the count changed, and the profit
            // badge appears only for a non-zero profit; for example, profit 20 shows "+20%".
            if (item.OldCount != item.NewCount)
                HelpUI.ChildTxt(new_item, "OldAmount").text = item.OldCount.ToString();
            
            HelpUI.ChildRTF(new_item, "OldAmountRedLine").gameObject.SetActive(item.OldCount != item.NewCount);
            HelpUI.ChildRTF(new_item, "OldAmount").gameObject.SetActive(item.OldCount != item.NewCount);

            if (item.Profit != 0)
                HelpUI.ChildTxt(new_item, "ProfitValue").text = "+" + item.Profit.ToString() + "%";
            
            HelpUI.ChildRTF(new_item, "ProfitValue").gameObject.SetActive(item.Profit != 0);
            HelpUI.ChildRTF(new_item, "ProfitBack").gameObject.SetActive(item.Profit != 0);
            
            HelpUI.ChildTxt(new_item, "Price").text = Localiz.Price(pur.GetPriceByID(item.MarketID));
            
            HelpUI.ChildImg(new_item, "Icon").sprite = ShopItemsSprites[icon_id_start + i];
            
            new_item.localPosition = new Vector3(first_pos_x, first_pos_y);
            
            // A per-iteration copy is needed because the delegate would otherwise capture the
            // shared loop variable and see its final value.
            int id = i;
            
            ShopItemStates states = new_item.gameObject.AddComponent<ShopItemStates>();
            states.SetOpenHandler(delegate()
            {
                InitPurchase(section, id);
            });
        }
    }

    
    
    public void ShowVIP_Window()
    {
        SoundC.Play(GameSoundE.M_DefaultClick);
        MenuUIC.VIPUI.Open(EVIPWindowReferer.Shop);
        
        if (ShopInfo.UserBehaviourInShop != null && !ShopInfo.UserBehaviourInShop.PlayerOpenedVipPanel)
            ShopInfo.UserBehaviourInShop.PlayerOpenedVipPanel = true;
    }
    
    
    
    
    public void InitPurchase(EShopSection _section, int _id)
    {
        Debug.Log(_section + " " + _id);
        
        // Diamond items 0 and 1 and key item 0 play the light click; all other items play the
        // heavy one.
        if ((_section == EShopSection.Diamonds && _id < 2)
            || (_section == EShopSection.Keys && _id < 1) )
            SoundC.Play(GameSoundE.M_ShopItemClickLow);
        else
            SoundC.Play(GameSoundE.M_ShopItemClickHeavy);

        // Only the first item tried per opening is stored, as the section name followed by the
        // index, for example Keys2.
        if (ShopInfo.UserBehaviourInShop != null && string.IsNullOrEmpty(ShopInfo.UserBehaviourInShop.PlayerTriedToBuyItem))
            ShopInfo.UserBehaviourInShop.PlayerTriedToBuyItem = _section.ToString() + _id;
        
        ShopInfo.ActivatePurchaseHandler(_section, _id, PurchaseSourceEnum.ShopOrVIP);
    }
    
    
    
    
    public void InitFreeDiamondPlate()
    {
        HelpUI.ChildTxt(BonusDiamondPlate, "Title").text = Localiz.G("FreeDiamondPlateTitle");
        HelpUI.ChildTxt(BonusDiamondPlate, "Price").text = Localiz.G("FreeDiamondPlatePrice");
        
        // The plate's ShopItemStates comes from the template, so it is fetched here rather than
        // added as on grid items.
        ShopItemStates states = BonusDiamondPlate.gameObject.GetComponent<ShopItemStates>();
        states.SetOpenHandler(delegate()
        {
            GetFreeDiamond();
        });
        
        UpdateFreeDiamondPlate();
    }



    public void UpdateFreeDiamondPlate()
    {
        RectTransform remain_block_rtf = HelpUI.ChildRTF(BonusDiamondPlate, "RemainBlock");
        RectTransform timer_block_rtf = HelpUI.ChildRTF(BonusDiamondPlate, "TimerBlock");
        
        int remained = GetAvailableDiamondsCount();
        int remained_seconds = GetFreeDiamondSeconds();
        
        // If either value is -1, both blocks are hidden. If diamonds are left, the count is shown
        // and the countdown stops. If none are left, the cooldown is shown and Update refreshes it
        // every second.
        if (remained == -1 || remained_seconds == -1)
        {
            timer_block_rtf.gameObject.SetActive(false);
            remain_block_rtf.gameObject.SetActive(false);
        }
        
        else if (remained > 0)
        {
            timer_block_rtf.gameObject.SetActive(false);
            remain_block_rtf.gameObject.SetActive(true);
            // Shows a slash and the count, for example "/8" at the start of a day.
            HelpUI.ChildTxt(remain_block_rtf, "TotalAmount").text = "/" + remained.ToString();
            BonusDiamondTimer = -1;
        }
        
        else
        {
            timer_block_rtf.gameObject.SetActive(true);
            remain_block_rtf.gameObject.SetActive(false);
            HelpUI.ChildTxt(timer_block_rtf, "Text").text = Localiz.Time(remained_seconds);
            
            BonusDiamondTimer = 1.0f;
        }
    }



    private int GetAvailableDiamondsCount()
    {
        AdLoadData datum = GC.DataC.Data.AdData;
        
        // The saved count applies only while the stored end time is still ahead by the local
        // clock. A missing or passed end time means a new day: a passed end with count 8 gives 8
        // left, while an active day with count 3 gives 5.
        bool new_timer_need = true;
        
        double end_time = datum.GetDiamonds_DayEnd;
        
        if(end_time > 0)
        {
            int diff = TimersController.Instance.GetLocalDiffInSeconds((long)end_time);
            
            if ( diff > 0)
                new_timer_need = false;
        }
        
        int current_get = datum.GetDiamonds_DayCount;
        
        if (new_timer_need)
            current_get = 0;
        
        // Clamped, so a count above the cap gives 0.
        int remained = BONUS_DIAMONDS_COUNT - current_get;
        
        if (remained < 0)
            remained = 0;
        
        return remained;
    }
    
    
    
    private int GetFreeDiamondSeconds()
    {
        AdLoadData datum = GC.DataC.Data.AdData;
        
        double end_time = datum.GetDiamonds_DayEnd;
        
        // A stored end time of -1 means no cooldown; otherwise the result is the local seconds
        // left, never below 0.
        if (end_time == -1)
            return 0;
        
        int diff = TimersController.Instance.GetLocalDiffInSeconds((long)end_time);
        
		return Mathf.Max(diff, 0);
    }
    
    
    
    public void GetFreeDiamond()
    {
        if (ShopInfo.UserBehaviourInShop != null && !ShopInfo.UserBehaviourInShop.PlayerWatchedVideoAd)
            ShopInfo.UserBehaviourInShop.PlayerWatchedVideoAd = true;
        
        SoundC.Play(GameSoundE.M_DefaultClick);
        
        GC.ExternalC.LightCheckInternetWrapper(delegate() 
        {
            AdLoadData ad_data = GC.DataC.Data.AdData;
            double  end_time   = ad_data.GetDiamonds_DayEnd;
            
            // main_act takes whether a new 24-hour period starts, then chooses between the limit
            // message, a rewarded video and a no-video message.
            Action<bool> main_act = delegate(bool _init_new_timer) 
            {
                int day_count = ad_data.GetDiamonds_DayCount;
                
                if(_init_new_timer)
                {
                    // The local count resets at once. The saved count and end time reset only when
                    // GetFinalTime returns, and a result of -1 falls back to UTC now plus one day
                    // in ticks.
                    day_count = 0;
                    
                    TimersController.Instance.GetFinalTime(24*60*60, delegate(long _ticks) 
                    {
                        if (_ticks == -1)
                            _ticks = DateTime.UtcNow.Ticks + TimeSpan.TicksPerDay;
                        
                        GC.DataC.Data.AdData.GetDiamonds_DayCount = 0;
                        GC.DataC.Data.AdData.GetDiamonds_DayEnd = _ticks;
                    });
                }
                
                if(day_count >= BONUS_DIAMONDS_COUNT)
                {
                    // Hours left are rounded up from the stored end; for example, 2.1 hours shows
                    // 3.
                    int hours_left = Mathf.CeilToInt( (float) (new DateTime((long)end_time) - DateTime.UtcNow).TotalHours);
                    
                    MenuUIC.OpenInformationWindow(string.Format(Localiz.Native("Превышен суточный лимит получения алмазов (" 
                        + BONUS_DIAMONDS_COUNT + " шт). Попробуйте через {0}ч."), hours_left), string.Empty, delegate() 
                    {
                        GameController.instance.AskAboutPushTrigger(GameController.AskAboutPushTypeE.RestoringDiamonds);
                    });
                }
                    
                
                else if (GC.AdControl.CheckRewardedVideo())
                {
                    GC.AdControl.ShowRewardedVideo(delegate(bool _success) 
                    {
                        if (_success)
                        {
                            GC.DataC.Data.AdData.GetDiamonds_DayCount++;
                            // day_count holds the value from before the increment, so with 5
                            // already taken the message reports 8 - 1 - 5 = 2 remaining.
                            OpenVideoAdRewardWindow(BONUS_DIAMONDS_COUNT - 1 - day_count);
                            GameController.instance.BookC.SyncCurrenciesValues();
                            GameController.instance.BookC.ReloadChoiceIfItsActive();
                            UpdateFreeDiamondPlate();
                        }
                        else
                        {
                            MenuUIC.OpenInformationWindow(Localiz.Native("Произошла ошибка! Может быть ты не досмотрел ролик?"));
                            return;
                        }
                    });
                }
                
                else
                    MenuUIC.OpenInformationWindow(Localiz.Native("Нет доступных видео для показа. Попробуйте позже."));
            };
            
            bool new_timer = true;
            
            // A stored end is checked through GetRealDiffInSeconds. A failed check shows a retry
            // message and stops, and positive seconds keep the current period.
            if(end_time > 0)
            {
                TimersController.Instance.GetRealDiffInSeconds((long)end_time, delegate(bool _success, int _seconds) 
                {
                    if (!_success)
                    {
                        MenuUIC.OpenInformationWindow(Localiz.Native("Производится коррекция времени... Попробуйте повторить действие позднее."));
                        return;
                    }
                    
                    if (_seconds > 0)
                        new_timer = false;
                    
                    main_act(new_timer);
                });
            }
            
            else
                main_act(true);
        }, 
        delegate()
        {
            MenuUIC.OpenInformationWindow(Localiz.Native("Для подгрузки рекламы требуется интернет-соединение. Если оно активно - пожалуйста, подождите немного или перезапустите игру."));
            return;
        });
    }


    
    public void OpenVideoAdRewardWindow(int _remained_count)
    {
        string message = string.Empty;
        
        // A remaining count of zero picks the message for the last diamond of the day; any other
        // count is inserted into the message.
        if (_remained_count == 0)
        {
            message = "Алмаз зачислен на счёт. На сегодня бонусных алмазов больше нет!";
        }
        else
        {
            message = "Алмаз зачислен на счёт. Ты можешь получить ещё " + _remained_count + " сегодня.";
        }
        
        MenuUIC.OpenInformationWindow(Localiz.Native(message));
        
        // Passes 1, 0 and true to ChangeCurrencies after showing the message, then refreshes the
        // top bar and the notifications.
        GC.DataC.ChangeCurrencies(1, 0, true);
        GC.MenuUI.UpdateTopBlockCurrencies();
        GameController.instance.NotificationC.UpdateAllNotifications();
    }



    private void DestroyActiveItemsGrid()
    {
        if (GeneratedList != null)
            Destroy(GeneratedList.gameObject);
        
        // Destroy takes effect only at the end of the frame, so the field is cleared explicitly
        // for checks made before then.
        GeneratedList = null;
    }
}
