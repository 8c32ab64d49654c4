/*
 * Holds the game's in-app product table and wraps the billing library: initialisation registers
 * every market ID, price lookups return the store's localized price, and purchases report success
 * or failure to ShopInfo. Before a successful initialisation, prices are empty and purchases fail
 * at once. After a purchase the open book refreshes its currency values and resaves its snapshot.
 */
using System;
using Billing;
using UnityEngine;

// Покупки в магазине приложений: каталог товаров игры, цены магазина, покупка с ответом в ShopInfo, состояние VIP-подписки
public class Purchaser : MonoBehaviour
{
    private const string BUNDLE_ID      = "com.welrazo.stories";

    /// <summary>
    /// Lookups match section plus GameID; market IDs are BUNDLE_ID plus a suffix such as .keys2.
    /// </summary>
    private static readonly InAppData[] Items =
    {
        new InAppData(EShopSection.Diamonds, 0, BUNDLE_ID + ".diamonds1", 20, 20, 0),
        new InAppData(EShopSection.Diamonds, 1, BUNDLE_ID + ".diamonds2", 45, 40, 12),
        new InAppData(EShopSection.Diamonds, 2, BUNDLE_ID + ".diamonds3", 100, 80, 25),
        new InAppData(EShopSection.Diamonds, 3, BUNDLE_ID + ".diamonds4", 220, 160, 37),
        new InAppData(EShopSection.Diamonds, 4, BUNDLE_ID + ".diamonds5", 600, 400, 50),
        new InAppData(EShopSection.Keys, 0, BUNDLE_ID + ".keys1", 2, 2, 0),
        new InAppData(EShopSection.Keys, 1, BUNDLE_ID + ".keys2", 5, 4, 25),
        new InAppData(EShopSection.Keys, 2, BUNDLE_ID + ".keys3", 12, 8, 50),
        new InAppData(EShopSection.VIP, 0, BUNDLE_ID + ".vip", 0, 0, 0),
    };

    private bool Initialized;

    public void StartInit()
    {
        // Stays false if initialisation reports failure; nothing here retries.
        Initialized = AppStore.Initialize(Array.ConvertAll(Items, _i => _i.MarketID));
    }

    public InAppData GetItemData(EShopSection _section, int _id)
    {
        // Gives the type's default when no entry matches both section and id.
        return Array.Find(Items, _i => _i.GameType == _section && _i.GameID == _id);
    }

    // цена в валюте магазина, пустая - пока магазин не ответил
    public string GetPriceByID(string _market_id)
    {
        // An empty result is what Localiz.Price turns into the unavailable text.
        StoreProduct _product = Initialized ? AppStore.GetProduct(_market_id) : null;
        return _product != null ? _product.LocalizedPrice : string.Empty;
    }

    public void BuyItem(EShopSection _section, int _id)
    {
        InAppData _item = GetItemData(_section, _id);
        if (!Initialized)
        {
            Debug.Log("store is not initialized");
            ShopInfo.PurchaseFail();
            return;
        }
        AppStore.Purchase(_item.MarketID, (StorePurchase _purchase) =>
        {
            StoreProduct _product = AppStore.GetProduct(_item.MarketID);
            // Revenue uses the store's price and currency for the product just bought.
            ShopInfo.PurchaseComplete(_item, new RevenueData(_item.MarketID, _purchase.TransactionID, _product.Price, _product.Currency), _purchase.Receipt, false);
            GameController.instance.BookC.SyncCurrenciesValues();
            GameController.instance.BookC.ResaveSnapshotAfterPurchase();
        }, (string _reason) =>
        {
            Debug.Log("purchase failed: " + _reason);
            ShopInfo.PurchaseFail();
        });
    }

    public bool IsReadyToCheckSubscription()
    {
        return Initialized;
    }

    /// <summary>
    /// Asks the store directly, using the VIP entry's market ID.
    /// </summary>
    public bool IsSubscriptionActive()
    {
        return AppStore.IsSubscribed(GetItemData(EShopSection.VIP, 0).MarketID);
    }
}
