/*
 * Coordinates in-app purchases between the UI, the Purchaser component and the server validators.
 * ActivatePurchaseHandler records that a purchase was started and where it came from. It then
 * either grants the item at once (editor or debug mode) or asks the Purchaser to buy, and the
 * result comes back through PurchaseComplete into MakeReward, or through PurchaseFail. MakeReward
 * grants the goods and, only for purchases started that way, reports revenue and runs receipt
 * validation for each platform. A reward that arrives without a started purchase is treated as
 * restored.
 */
using System;
using UnityEngine;

[Serializable]
public struct RevenueData
{
    /// <summary>
    /// Quantity is always set to 1 here. The default(RevenueData) used for editor and debug grants
    /// has null strings and a zero price.
    /// </summary>
    public RevenueData(string _id, string _trans_id, double price, string currency)
    {
        Price           = price;
        Quantity        = 1;
        Currency        = currency;
        ProductID       = _id;
        TransactionID   = _trans_id;
    }

    public double Price { get; private set; }
    public int Quantity { get; set; }
    public string Currency { get; private set; }
    public string ProductID { get; set; }
    public string TransactionID { get; set; }
}
/// <summary>
/// JsonUtility fills public fields by matching names, so Payload and the fields of the two classes
/// below must match the receipt's keys exactly.
/// </summary>
[Serializable]
public class UnityIAPReceipt
{
    public string Payload;
}

[Serializable]
public class GPlayPayload
{
    /// <summary>
    /// The Google Play payload carries its purchase data as a JSON string in json, which MakeReward
    /// parses a second time into GPlayPayloadJSON to reach purchaseToken.
    /// </summary>
    public string json;
    public string signature;
}

[Serializable]
public class GPlayPayloadJSON
{
    public string purchaseToken;
}

public static class ShopInfo
{
    /// <summary>
    /// Set by ActivatePurchaseHandler and cleared at the end of MakeReward and PurchaseFail.
    /// MakeReward treats a reward that arrives while this is false as a restored purchase.
    /// </summary>
    private static bool PurchaseWasStarted          = false;
    /// <summary>
    /// Source of the current purchase. It is not reset afterwards, so it keeps the last source
    /// until the next ActivatePurchaseHandler.
    /// </summary>
    private static PurchaseSourceEnum PurchaseSource= PurchaseSourceEnum.ShopOrThanksWindow;
    /// <summary>
    /// Filled outside this class. MakeReward only marks these, and skips them when they are null.
    /// </summary>
    public static WhatUserDidInTheShop UserBehaviourInShop;
    public static WhatUserDidInTheVipPanel UserBehaviourInVIP;

	public static void Init()
	{
        GetPurchaserComp().StartInit();
    }

    /// <summary>
    /// Searches the scene on every call, so a Purchaser object must exist whenever these methods
    /// run.
    /// </summary>
    public static Purchaser GetPurchaserComp()
    {
        return UnityEngine.Object.FindObjectOfType<Purchaser>();
    }

    public static void PurchaseComplete(InAppData _data, RevenueData _rev_data, string _receipt, bool _unity_valid)
    {
        MakeReward(_data, _rev_data, _receipt, _unity_valid);
    }

    public static void MakeReward(InAppData _data, RevenueData _rev_data, string _receipt = "forced", bool _unity_valid = false)
    {
        GameController.instance.MenuUI.VisibleLightLoading(false);
        GameController _gc  = GameController.instance;
        MenuUIController _uic = _gc.MenuUI;
        // The grant itself, shared by new and restored purchases. Purchases from the
        // premium-choice or end-chapter window go straight to the book UI. Every other source gets
        // its currency or VIP here, plus a success message.
        System.Action _act      = () => {
            if (PurchaseSource != PurchaseSourceEnum.PremiumChoiceOrEndChapterWindow)
            {
                if (_data.GameType == EShopSection.Keys)
                {
                    // ChangeCurrencies takes diamonds first and keys second, so a keys pack of 50
                    // calls it with (0, 50).
                    _gc.DataC.ChangeCurrencies(0, _data.NewCount, true);
                } else if (_data.GameType == EShopSection.Diamonds) {
                    _gc.DataC.ChangeCurrencies(_data.NewCount, 0, true);
                } else {
                    // In the editor the subscription flag is set directly. GetVIPSubscriptionState
                    // is called for its syncing with the Purchaser, and its return value is not
                    // used.
                    if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor)
                    {
                        _gc.DataC.Data.VIPSubscriptionState = true;
                        UpdateSubscriptionState(true);
                    }
                    GetVIPSubscriptionState();
                    _gc.MenuUI.ShopUI.Reload();
                    if (_gc.MenuUI.VIPUI.FromSponsorScreen)
                    {
                        GameController.instance.MenuUI.SponsorUI.Close(true);
                    }
                    if (_gc.MenuUI.VIPUI.Referer == EVIPWindowReferer.EndChapterWindow)
                    {
                        _gc.BookC.GetBookUIC().ShowChapterEndWindow(false, true);
                    }
                    if (UserBehaviourInVIP != null && !UserBehaviourInVIP.PlayerAcceptedOffer)
                    {
                        UserBehaviourInVIP.PlayerAcceptedOffer  = true;
                    }
                    _gc.MenuUI.VIPUI.FromSponsorScreen          = false;
                    _gc.MenuUI.VIPUI.Close();
                    if (_gc.MenuUI.ShopUI.isOpened())
                    {
                        _gc.MenuUI.ShopUI.Close();
                    }
                    KeysController.Instance.CheckKeysCount((int)_gc.DataC.Keys, 0, true);
                }
                if (_data.GameType != EShopSection.VIP)
                {
                    _gc.MenuUI.UpdateTopBlockCurrencies();	
                }                
                string _message                 = Localiz.Native("Покупка прошла успешно");
                if (_data.GameType != EShopSection.VIP)
                {
                    // Only the first item bought during the tracked shop visit is recorded, as
                    // section name plus id. For example, Diamonds with GameID 3 gives "Diamonds3".
                    if (UserBehaviourInShop != null && string.IsNullOrEmpty(UserBehaviourInShop.PlayerBuyedItem))
                    {
                        UserBehaviourInShop.PlayerBuyedItem = _data.GameType.ToString() + _data.GameID;
                    }
                } else {
                    _message                       = Localiz.Native("Подписка успешно активирована!");
                }
                _uic.OpenInformationWindow(_message, string.Empty, null);
                if (PurchaseSource == PurchaseSourceEnum.ReduceTicketsWaitingWindow)
                {
                    KeysController.Instance.SetReduceWaitingSuccessPurchaseState();
                    KeysController.Instance.CloseReduceWaitingLimitWindow();
                }
            } else {
                _gc.BookC.GetBookUIC().SuccessPurchaseHandler(_data.GameType == EShopSection.Diamonds, _data.NewCount);
            }
        };
        // Revenue and validation reporting runs only for purchases started through
        // ActivatePurchaseHandler. After the grant it branches on platform, and on other platforms
        // only the grant and the log happen.
        if (PurchaseWasStarted)
        {
            _act();
            if (GameController.GetPlatform() == RuntimePlatform.IPhonePlayer)
            {
                // On iOS, a transaction id made of digits only is required before revenue is
                // reported.
                bool _tr_id_digit_validation        = IsDigitsOnly(_rev_data.TransactionID);
                AnalyticsC.Instance.SendIAPInfoEvent(_data.GameType.ToString(), _data.GameID, _unity_valid, _tr_id_digit_validation, _rev_data.TransactionID);

                if (_data.GameType != EShopSection.VIP)
                {
                    if (_gc.ServerM.JSONData.IAPValidationMode)
                    {
                        if (!string.IsNullOrEmpty(_receipt))
                        {
                            UnityIAPReceipt _r_obj          = JsonUtility.FromJson<UnityIAPReceipt>(_receipt);
                            if (_r_obj != null)
                            {
                                string _payload             = _r_obj.Payload;
                                // The receipt payload goes to the iTunes validator. A success
                                // counts only if both the returned bundle id and product id match;
                                // otherwise it becomes result 0 with an error naming both values.
                                // Revenue is sent only for a confirmed result with a digits-only
                                // id, and the combined result is reported after the anti-cheat
                                // receipt check returns.
                                _gc.ServerM.BeginItunesValidationProcess(_payload, _data.MarketID, (ServerIAPValidationResult _validation_info) => {
                                    if (_validation_info.result == 1)
                                    {
                                        if (!(_validation_info.bid == "com.welrazo.stories" && _validation_info.product_id == _data.MarketID))
                                        {
                                            _validation_info.result     = 0;
                                            _validation_info.error      = "invalid bid or product id, bid: " + _validation_info.bid + ", pid: " + _validation_info.product_id;
                                        }
                                    }
                                    if (_validation_info.result == 1 && _tr_id_digit_validation)
                                    {
                                        AnalyticsC.Instance.SendIAPData(_rev_data);
                                    }
                                    Debug.Log(JsonUtility.ToJson(_validation_info));
                                    
                                    DevToDev.AntiCheat.VerifyReceipt(_payload, string.Empty, string.Empty, (DevToDev.ReceiptVerificationStatus status) => {
                                        AnalyticsC.Instance.SendIAPValidationInfoEvent(_data.GameType.ToString(), _data.GameID, _unity_valid, status.ToString(), _tr_id_digit_validation, _rev_data.TransactionID, _validation_info.result, _validation_info.error);
                                    });
                                });
                            }
                        }
                    } else if (_tr_id_digit_validation)
                    {
                        // Without server validation, revenue still needs a digits-only transaction
                        // id.
                        AnalyticsC.Instance.SendIAPData(_rev_data);
                    }
                } else {
                    // Subscriptions skip validation and send only a subscription info event.
                    AnalyticsC.Instance.SendAppsFlyerVIPSubscriptionInfo();
                }
            } else if (GameController.GetPlatform() == RuntimePlatform.Android) {
                if (_data.GameType != EShopSection.VIP)
                {                    
                    if (_gc.ServerM.JSONData.IAPValidationMode)
                    {
                        // Android validation is skipped in the editor and when the receipt is
                        // empty, so nothing is reported in those cases.
                        if (!string.IsNullOrEmpty(_receipt) && (Application.platform != RuntimePlatform.WindowsEditor && Application.platform != RuntimePlatform.OSXEditor))
                        {
                            UnityIAPReceipt _r_obj          = JsonUtility.FromJson<UnityIAPReceipt>(_receipt);
                            if (_r_obj != null)
                            {
                                string _payload             = _r_obj.Payload;
                                // There are three JSON layers: the receipt holds Payload, Payload
                                // holds json, and json holds purchaseToken. Only the token is sent
                                // to the Google Play validator, together with the market id.
                                GPlayPayload _data_obj      = JsonUtility.FromJson<GPlayPayload>(_payload);
                                GPlayPayloadJSON _data_j_obj= JsonUtility.FromJson<GPlayPayloadJSON>(_data_obj.json);
                                Debug.Log("payload android: " + _payload);
                                if (_data_obj != null && _data_j_obj != null)
                                {
                                    _gc.ServerM.BeginGPlayValidationProcess(_data_j_obj.purchaseToken, _data.MarketID, (ServerIAPValidationResult _validation_info) => {
                                        if (_validation_info.result == 1)
                                        {
                                            AnalyticsC.Instance.SendIAPData(_rev_data);
                                        } else {
                                            // A failed validation flags the analytics user as a
                                            // cheater and marks the saved stats. The goods already
                                            // granted are not taken back.
                                            DevToDev.Analytics.ActiveUser.Cheater       = true;
                                            _gc.DataC.Data.Stats.MadeFakePurchases      = true;
                                            AnalyticsC.Instance.SendFakeIAPEvent(_validation_info.error);
                                        }
                                        Debug.Log(JsonUtility.ToJson(_validation_info));
                                        
                                        AnalyticsC.Instance.SendIAPValidationInfoEvent(_data.GameType.ToString(), _data.GameID, false, string.Empty, false, _rev_data.TransactionID, _validation_info.result, _validation_info.error);
                                    });
                                }
                            }
                        }
                    } else {
                        // Without validation mode, Android reports revenue with no transaction id
                        // check. Android subscriptions report nothing here.
                        AnalyticsC.Instance.SendIAPData(_rev_data);
                    }
                }
            }
            Debug.Log("complete purchase end");
        } else {
            // Restore path: the same grant runs, followed by a restore message, with no analytics
            // and no validation.
            _act();
            _uic.OpenInformationWindow("Покупки успешно восстановлены!", string.Empty, null);
        }
        // Cleared on both paths, so only the first reward after ActivatePurchaseHandler counts as
        // a new purchase.
        PurchaseWasStarted      = false;
    }

    /// <summary>
    /// True only for a non-empty string of ASCII digits. "1000000123" passes, while null, "" and
    /// "A1" fail.
    /// </summary>
    public static bool IsDigitsOnly(string str)
    {
        if (string.IsNullOrEmpty(str))
        {
            return false;
        }
        
        foreach (char c in str) {
            if (c < '0' || c > '9') {
                return false;
            }
        }
        
        return true;
    }
	
	//---------------------------------------

	public static bool GetVIPSubscriptionState()
	{
        // In debug mode the tester VIP toggle is returned, and both the stored and the store state
        // are ignored.
        if (GameController.instance != null && GameController.instance.IsDBGModeActive())
        {
            return GameController.instance.DataC.Data.Settings.TesterModeVIPState;
        }
        bool _state     = GameController.instance.DataC.Data.VIPSubscriptionState;
        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor)
        {
            return _state;
        }
        // Outside the editor, once the Purchaser is ready to check, its answer wins. It is written
        // back through UpdateSubscriptionState when it differs from the stored flag. Until then
        // the stored flag is returned.
        if (GetPurchaserComp().IsReadyToCheckSubscription())
        {
            bool _gpc_state      = GetPurchaserComp().IsSubscriptionActive();
            if (_gpc_state != _state)
            {
                UpdateSubscriptionState(_gpc_state);
            }
            return _gpc_state;
        }
        return _state;
	}

    public static void UpdateSubscriptionState(bool _state)
    {
        GameController _gc                                  = GameController.instance;
        _gc.DataC.Data.VIPSubscriptionState                 = _state;
        // This method sets PlayerHasHadVIPEver on the first active state and never clears it, so a
        // lapse to false leaves it true.
        if (_state == true && !_gc.DataC.Data.Stats.PlayerHasHadVIPEver)
        {
            _gc.DataC.Data.Stats.PlayerHasHadVIPEver        = true;
        }
        _gc.DataC.Save();
        _gc.MenuUI.UpdateSubscriptionState(_state);
    }

    public static bool HasPlayerEverHadSubscription()
    {
        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor)
        {
            return false;
        }
        return GameController.instance.DataC.Data.Stats.PlayerHasHadVIPEver;
    }

    public static void ActivatePurchaseHandler(EShopSection _type, int _id, PurchaseSourceEnum _source)
    {
        // The loading indicator shown here is hidden again by MakeReward or PurchaseFail.
        GameController.instance.MenuUI.VisibleLightLoading(true);
        PurchaseWasStarted  = true;
        PurchaseSource      = _source;
        Debug.Log("ActivatePurchaseHandler " + _type + " " + _id);
        // Editor and debug mode bypass the store and grant at once with an empty RevenueData.
        // PurchaseWasStarted is already true, so MakeReward takes the new-purchase path.
        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor || GameController.instance.IsDBGModeActive())
        {
            MakeReward(GetPurchaserComp().GetItemData(_type, _id), default(RevenueData));
        } else {
            GetPurchaserComp().BuyItem(_type, _id);
        }
    }

    public static void PurchaseFail()
    {
        GameController.instance.MenuUI.VisibleLightLoading(false);
        // Purchases from the premium-choice or end-chapter window report failure to the book UI.
        // Other sources show a generic failure message.
        if (PurchaseSource == PurchaseSourceEnum.PremiumChoiceOrEndChapterWindow)
        {
            GameController.instance.BookC.GetBookUIC().FailedPurchaseHandler();
        } else {
            GameController.instance.MenuUI.OpenInformationWindow(Localiz.Native("Покупка не прошла."), string.Empty, null);
        }
        PurchaseWasStarted  = false;
    }
}
