/*
 * Open records where the window came from and starts a fresh VIP-panel record in ShopInfo. It
 * shows up to five offers with localized texts and the store's price for VIP item 0. BuyHandler
 * hands the purchase to ShopInfo, and Close hides the window and, when it was opened from the
 * sponsor screen, resumes that screen. OpenState backs isOpened.
 */
using UnityEngine;

// Окно VIP-подписки: предложение и цена из магазина, кнопка покупки; открывается из профиля, карусели, магазина, спонсорского экрана и конца главы
public class VIPSubscriptionUIC : MonoBehaviour
{
    private const int OFFERS_COUNT      = 5;

    public GameObject RootGO;

    public EVIPWindowReferer Referer;
    public bool FromSponsorScreen;

    private bool OpenState;

    public void Open(EVIPWindowReferer _referer)
    {
        Referer                         = _referer;
        FromSponsorScreen               = _referer == EVIPWindowReferer.SponsorWindow;
        ShopInfo.UserBehaviourInVIP     = new WhatUserDidInTheVipPanel();
        OpenState                       = true;
        RootGO.SetActiveRecursively(true);

        Transform _root                 = RootGO.transform;
        //последнее предложение (как в карусели) - только тем, у кого подписки ещё не было
        int _offers                     = ShopInfo.HasPlayerEverHadSubscription() ? OFFERS_COUNT - 1 : OFFERS_COUNT;
        // Texts are set on all five offers, hidden ones included. Each child Offer1 to Offer5 must
        // exist, or Find returns null and the call throws.
        for (int i = 1; i <= OFFERS_COUNT; i++)
        {
            Transform _offer            = _root.Find("Offer" + i);
            _offer.gameObject.SetActive(i <= _offers);
            _offer.ChildTxt("OfferTitle").text          = LocalizController.instance.GetGeneralDictString("VIPSubsriptionOfferTitle" + i);
            _offer.ChildTxt("OfferDescription").text    = LocalizController.instance.GetGeneralDictString("VIPSubsriptionOfferDescription" + i);
        }
        Purchaser _store                                = ShopInfo.GetPurchaserComp();
        // The price is the store's price for the market ID of VIP item 0, the same item BuyHandler
        // buys.
        _root.Find("BuyButton").ChildTxt("Price").text  = Localiz.Price(_store.GetPriceByID(_store.GetItemData(EShopSection.VIP, 0).MarketID));
    }

    //кнопка "Оформить подписку"
    public void BuyHandler()
    {
        SoundC.Play(GameSoundE.M_DefaultClick);
        ShopInfo.ActivatePurchaseHandler(EShopSection.VIP, 0, PurchaseSourceEnum.ShopOrVIP);
    }

    //после покупки ShopInfo сбрасывает FromSponsorScreen, иначе спонсорский отсчёт продолжается
    public void Close()
    {
        OpenState                       = false;
        RootGO.SetActive(false);
        // The flag is cleared before resuming, so a second Close does not continue the sponsor
        // screen again.
        if (FromSponsorScreen)
        {
            FromSponsorScreen           = false;
            GameController.instance.MenuUI.SponsorUI.Continue();
        }
        SoundC.Play(GameSoundE.M_CloseOrReturnClick);
    }

    public bool isOpened()
    {
        return OpenState;
    }

    public void Adapt(float _height_ratio)
    {
        // The scale only shrinks the window: a ratio of 0.8 scales it to 0.8, while 1.3 stays at
        // 1.
        float _scale                    = Mathf.Min(1f, _height_ratio);
        RootGO.transform.localScale     = new Vector3(_scale, _scale, _scale);
    }
}
