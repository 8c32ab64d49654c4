/*
 * Tests the shop, VIP window, video-reward diamonds, key recovery and chapter analytics by booting
 * the game through GameFixture and tapping objects found under the cloned shop list. Boot records
 * the current length of Analytics.Recorded in the shared static Mark, and Last then looks only at
 * events after it, so Boot must run before any Last lookup. OpenShop waits for the shop to open
 * and then blanks the information window. Blanking it lets InfoShown and InfoText report only
 * messages raised after that point. Each test ends with GameFixture.NoErrors.
 */
using Billing;
using DevToDev;
using LocalNotifications;
using UnityEngine;
using Xunit;

// Магазин, покупки у магазина-заглушки (не оплачиваются, кроме оплаченной самим тестом), VIP-окно, алмаз за видео, ключи, аналитика и напоминания
public class ShopTests
{
    static GameController GC => GameController.instance;
    static ShopUIController ShopUI => GC.MenuUI.ShopUI;
    static string InfoText => GC.MenuUI.InformationWindowRoot.ChildTxt("Text").text;
    /// <summary>
    /// InfoShown is true whenever the text is non-empty, so CloseInfo clearing the text is what
    /// lets a later check notice a new message.
    /// </summary>
    static bool InfoShown => InfoText != "";
    static int Diamonds => (int)GC.DataC.Diamonds;
    static int Keys => (int)GC.DataC.Keys;
    /// <summary>
    /// Index into Analytics.Recorded at the latest Boot; Last skips that many calls and returns the
    /// newest one with the given name, or null if none was recorded.
    /// </summary>
    static int Mark;
    static RecordedCall Last(string _name) => Analytics.Recorded.Skip(Mark).LastOrDefault(_c => _c.Name == _name);

    // события аналитики считаются с запуска игры в этом тесте
    static void Boot(string _folder = null)
    {
        GameFixture.Boot(_folder);
        // Set after GameFixture.Boot, so events raised during startup are skipped; a second Boot
        // in the same test moves the mark forward.
        Mark = Analytics.Recorded.Count;
    }

    static void OpenShop()
    {
        GC.MenuUI.OpenShopScreen(true);
        Assert.True(EngineHost.RunUntil(() => ShopUI.isOpened(), 300), "the shop did not open");
        EngineHost.RunFrames(2);
        // Starts every test with empty info text, so an earlier message can't satisfy a later
        // InfoShown wait.
        CloseInfo();
    }

    // список магазина - копия BackRootTF рядом с ним
    static Transform ShopList()
    {
        Transform _parent = ShopUI.BackRootTF.parent;
        // Walks backwards so the newest active clone wins when several exist; inactive clones are
        // ignored.
        for (int i = _parent.childCount - 1; i >= 0; i--)
        {
            Transform _child = _parent.GetChild(i);
            if (_child.name == "BackRootTF(Clone)" && _child.gameObject.activeSelf)
            {
                return _child;
            }
        }
        throw new Xunit.Sdk.XunitException("no shop list");
    }

    static Transform Grid(bool _diamonds) => ShopList().Find(_diamonds ? "GemsGridBackground" : "KeysGridBackground").GetChild(0);

    static Transform[] Packs(bool _diamonds)
    {
        Transform _grid = Grid(_diamonds);
        // Only ItemPattern children count, so other children such as the WatchAd plate don't shift
        // pack indices.
        return Enumerable.Range(0, _grid.childCount).Select(_grid.GetChild).Where(_t => _t.name.StartsWith("ItemPattern")).ToArray();
    }

    static void CloseInfo()
    {
        GC.MenuUI.CloseInformationWindowByBigButton();
        GC.MenuUI.InformationWindowRoot.ChildTxt("Text").text = "";
    }

    [Fact]
    public void ShopShowsPacksAndAnUnpaidPurchaseFails()
    {
        Boot();
        int _diamonds = Diamonds;
        OpenShop();
        // A vertical position of 1 means the list is scrolled to the top.
        Assert.Equal(1f, ShopUI.ScrollRectObj.verticalNormalizedPosition);
        // from_menu is 1 because OpenShopScreen was called with true.
        Assert.Equal(1, Last("ShopOpened").Data["from_menu"]);

        Transform[] _gems = Packs(true), _keys = Packs(false);
        Assert.Equal(5, _gems.Length);
        Assert.Equal(3, _keys.Length);
        Purchaser _store = ShopInfo.GetPurchaserComp();
        // Checks every pack against the purchaser data; OldAmount is shown only when the old and
        // new counts differ.
        for (int i = 0; i < 5; i++)
        {
            InAppData _item = _store.GetItemData(EShopSection.Diamonds, i);
            Assert.Equal(_item.NewCount.ToString(), _gems[i].ChildTxt("NewAmount").text);
            Assert.Equal(AppStore.GetProduct(_item.MarketID).LocalizedPrice, _gems[i].ChildTxt("Price").text);
            Assert.Equal(_item.OldCount != _item.NewCount, _gems[i].Find("OldAmount").gameObject.activeSelf);
        }
        Assert.Equal("600", _gems[4].ChildTxt("NewAmount").text);
        Assert.Equal("400", _gems[4].ChildTxt("OldAmount").text);
        // Profit is computed from the counts above: (600 - 400) / 400 = 50%.
        Assert.Equal("+50%", _gems[4].ChildTxt("ProfitValue").text);
        Assert.False(_gems[0].Find("ProfitBack").gameObject.activeSelf);
        Assert.Equal("12", _keys[2].ChildTxt("NewAmount").text);

        // No payment was arranged, so this purchase fails and the diamond count stays unchanged.
        EngineHost.Tap(_gems[2].gameObject);
        EngineHost.RunFrames(2);
        Assert.True(InfoShown);
        Assert.Equal("Покупка не прошла.", InfoText);
        Assert.Equal(_diamonds, Diamonds);
        CloseInfo();

        // премиум-блоки игрока без VIP открывают VIP-окно
        EngineHost.Tap(ShopList().Find("SecondPremiumBlock").Find("PremiumIcon").gameObject);
        Assert.True(GC.MenuUI.VIPUI.isOpened());
        Assert.Equal(EVIPWindowReferer.Shop, GC.MenuUI.VIPUI.Referer);
        GC.MenuUI.VIPUI.Close();

        GC.MenuUI.CloseShopScreen();
        Assert.False(ShopUI.isOpened());
        RecordedCall _closed = Last("ShopClosed");
        // The close event summarizes the session: pack index 2 was tried, nothing was bought, and
        // the premium tap opened VIP.
        Assert.Equal("Diamonds2", _closed.Data["tried_to_buy"]);
        Assert.Equal("", _closed.Data["bought"]);
        Assert.Equal(true, _closed.Data["opened_vip"]);
        GameFixture.NoErrors();
    }

    [Fact]
    public void PaidPurchaseRewardsAndTheValidatorRefusalIsHandled()
    {
        Boot();
        int _diamonds = Diamonds;
        OpenShop();
        // Arranges payment for the next purchase only; pack index 1 then credits 45 diamonds.
        AppStore.PayNextPurchase();
        EngineHost.Tap(Packs(true)[1].gameObject);
        Assert.Equal(_diamonds + 45, Diamonds);
        // CurrenciesValue[1] shows diamonds; index 0 shows keys.
        Assert.Equal((_diamonds + 45).ToString(), GC.MenuUI.CurrenciesValue[1].text);
        Assert.Equal("Покупка прошла успешно", InfoText);

        // Android + IAPValidationMode: валидатор Google Play на сервере-заглушке отказывает - покупка считается поддельной
        Assert.True(EngineHost.RunUntil(() => GC.DataC.Data.Stats.MadeFakePurchases, 300));
        Assert.True(Analytics.ActiveUser.Cheater);
        Assert.Equal("validation refused by the stand-in", Last("FakeIAP").Data["error"]);
        Assert.Equal(0, Last("IAPValidation").Data["result"]);
        // The refused validation marks the player as a cheater but leaves the 45 credited diamonds
        // in place.
        Assert.Equal(_diamonds + 45, Diamonds);
        CloseInfo();
        GC.MenuUI.CloseShopScreen();
        // The bought field names the tapped pack index, Diamonds1.
        Assert.Equal("Diamonds1", Last("ShopClosed").Data["bought"]);
        GameFixture.NoErrors();
    }

    [Fact]
    public void VipWindowFromTheSponsorScreenReturnsToTheCountdown()
    {
        Boot();
        VIPSubscriptionUIC _vip = GC.MenuUI.VIPUI;
        // Opening from the main screen must leave FromSponsorScreen false before the sponsor path
        // is checked.
        _vip.Open(EVIPWindowReferer.MainScreen);
        Assert.False(_vip.FromSponsorScreen);
        _vip.Close();

        bool _ended = false;
        GC.MenuUI.SponsorUI.Launch(() => _ended = true);
        // Skipping the sponsor screen opens the VIP window with the SponsorWindow referer instead
        // of ending the countdown.
        GC.MenuUI.SponsorUI.Skip();
        Assert.True(_vip.isOpened());
        Assert.True(_vip.FromSponsorScreen);
        Assert.Equal(EVIPWindowReferer.SponsorWindow, _vip.Referer);
        Assert.NotNull(ShopInfo.UserBehaviourInVIP);
        string _price = AppStore.GetProduct(ShopInfo.GetPurchaserComp().GetItemData(EShopSection.VIP, 0).MarketID).LocalizedPrice;
        Assert.Equal(_price, _vip.RootGO.transform.Find("BuyButton").ChildTxt("Price").text);

        // Without arranged payment the subscription stays off and the window stays open for
        // another try.
        _vip.BuyHandler();
        Assert.Equal("Покупка не прошла.", InfoText);
        Assert.False(ShopInfo.GetVIPSubscriptionState());
        Assert.True(_vip.isOpened());
        CloseInfo();

        // Six seconds pass while VIP is open and the countdown callback doesn't fire; it only
        // continues after Close.
        EngineHost.RunSeconds(6f);
        Assert.False(_ended);
        _vip.Close();
        Assert.False(_vip.isOpened());
        Assert.True(EngineHost.RunUntil(() => _ended, 400), "the sponsor countdown did not go on");
        GameFixture.NoErrors();
    }

    [Fact]
    public void FreeDiamondForAVideoUpToTheDayLimit()
    {
        Boot();
        GC.DataC.Data.Stats.PlayerConfirmedPush = true;
        int _diamonds = Diamonds;
        OpenShop();
        Transform _plate = Grid(true).Find("WatchAd");
        // The expected messages assume a limit of 8; for example, i = 3 expects "ещё 5" and i = 8
        // the final no-more message.
        for (int i = 1; i <= ShopUIController.BONUS_DIAMONDS_COUNT; i++)
        {
            EngineHost.Tap(_plate.gameObject);
            Assert.True(EngineHost.RunUntil(() => InfoShown, 300), "no reward " + i);
            Assert.Equal(i < 8 ? "Алмаз зачислен на счёт. Ты можешь получить ещё " + (8 - i) + " сегодня." : "Алмаз зачислен на счёт. На сегодня бонусных алмазов больше нет!", InfoText);
            Assert.Equal(_diamonds + i, Diamonds);
            Assert.Equal(i, GC.DataC.Data.AdData.GetDiamonds_DayCount);
            CloseInfo();
        }
        // The day window ends about 24 hours after the limit is reached.
        double _hours = (GC.DataC.Data.AdData.GetDiamonds_DayEnd - DateTime.UtcNow.Ticks) / (double)TimeSpan.TicksPerHour;
        Assert.InRange(_hours, 23.9, 24.1);
        Assert.True(_plate.Find("TimerBlock").gameObject.activeSelf);
        Assert.False(_plate.Find("RemainBlock").gameObject.activeSelf);
        // Reminder 2 is scheduled for the end of that window; PlayerConfirmedPush was set so it
        // can be scheduled.
        ScheduledNotification _reminder = PhoneNotifications.Scheduled.Find(_n => _n.ID == 2);
        Assert.InRange((_reminder.FireTimeUtc - DateTime.UtcNow).TotalHours, 23.9, 24.1);

        // A ninth tap is refused and the balance stays at the starting count plus 8.
        EngineHost.Tap(_plate.gameObject);
        Assert.True(EngineHost.RunUntil(() => InfoShown, 300));
        Assert.StartsWith("Превышен суточный лимит получения алмазов (8 шт)", InfoText);
        Assert.Equal(_diamonds + 8, Diamonds);
        GameFixture.NoErrors();
    }

    [Fact]
    public void KeyRecoversWhileThePlayerHasNoneAlsoAfterARestart()
    {
        // A fresh folder lets the second Boot reload this test's own save.
        string _folder = GameFixture.NewDataFolder();
        Boot(_folder);
        GC.DataC.Data.Stats.PlayerConfirmedPush = true;
        RecoveringKeysData _data = GC.DataC.Data.KeysData;
        Assert.False(_data.IsRecoveringKeysActive);
        // Removing every key leaves 0, which starts recovery.
        GC.DataC.ChangeCurrencies(0, -Keys, true);
        Assert.True(EngineHost.RunUntil(() => GC.DataC.Data.KeysData.IsRecoveringKeysActive, 300), "no key is recovering");
        double _hours = (_data.RecoveringNextKeyFinishTimer - DateTime.UtcNow.Ticks) / (double)TimeSpan.TicksPerHour;
        Assert.InRange(_hours, AB_Controller.GetABKeyRecoveringTimeInHours() - 0.1, AB_Controller.GetABKeyRecoveringTimeInHours() + 0.1);
        // Reminder 1 must fire within 3 minutes of the key timer; dividing by TicksPerMinute
        // truncates to whole minutes.
        Assert.InRange((PhoneNotifications.Scheduled.Find(_n => _n.ID == 1).FireTimeUtc.Ticks - _data.RecoveringNextKeyFinishTimer) / TimeSpan.TicksPerMinute, -3, 3);

        // часы прошли, пока игра была закрыта
        _data.RecoveringNextKeyFinishTimer = DateTime.UtcNow.AddMinutes(-10).Ticks;
        // Saving before rebooting persists the timer that was moved into the past.
        GC.DataC.Save();
        Boot(_folder);
        // On reload the overdue timer grants one key; with a key in hand, recovery stops and
        // reminder 1 is removed.
        Assert.True(EngineHost.RunUntil(() => Keys == 1, 100), "the key was not restored");
        Assert.False(GC.DataC.Data.KeysData.IsRecoveringKeysActive);
        Assert.Equal("1", GC.MenuUI.CurrenciesValue[0].text);
        Assert.DoesNotContain(PhoneNotifications.Scheduled, _n => _n.ID == 1);
        // Two more seconds confirm that no second key is granted.
        EngineHost.RunSeconds(2f);
        Assert.Equal(1, Keys);
        Assert.False(GC.DataC.Data.KeysData.IsRecoveringKeysActive);

        // ключи куплены во время ожидания: ждать нечего
        GC.DataC.ChangeCurrencies(0, -1, true);
        Assert.True(EngineHost.RunUntil(() => GC.DataC.Data.KeysData.IsRecoveringKeysActive, 300));
        // Going from 0 to 2 keys while waiting must stop recovery without adding an extra key.
        GC.DataC.ChangeCurrencies(0, 2, true);
        Assert.True(EngineHost.RunUntil(() => !GC.DataC.Data.KeysData.IsRecoveringKeysActive, 100), "the waiting went on");
        Assert.Equal(2, Keys);
        GameFixture.NoErrors();
    }

    [Fact]
    public void ChapterAnalyticsAreSent()
    {
        Boot();
        BookController _book = GC.BookC;
        GameFixture.OpenSample();
        Assert.Equal("Sample", Last("ChapterStarted").Data["book"]);
        Assert.False(AnalyticsC.Instance.ZT_WaitForPlayerContinueChapterState);
        // Negative amounts are reported as spent and positive ones as earned, as the keys below
        // show.
        GC.DataC.Data.ChapterAnalytics.ChangeCurrency("Currency.Premium", -2);
        GC.DataC.Data.ChapterAnalytics.ChangeCurrency("Currency.Keys", 1);
        GC.DataC.Data.ChapterAnalytics.AddTimer(61.5f);
        _book.FinishCurrentChapter();
        RecordedCall _finished = Last("ChapterFinished");
        Assert.Equal("Sample-1-vv1", _finished.Data["chapter"]);
        Assert.Equal(2, _finished.Data["spent_Currency.Premium"]);
        // The 61.5 seconds added must appear as at least 62 in the whole-number spent_Duration.
        Assert.True((int)_finished.Data["spent_Duration"] >= 62);
        Assert.Equal(1, _finished.Data["earned_Currency.Keys"]);
        GameFixture.NoErrors();
    }
}
