// Типы магазина: товары, разделы, откуда покупка и VIP-окно, что игрок делал в магазине и VIP-окне (для аналитики)
public enum EShopSection
{
    Diamonds = 0,
    Keys = 1,
    VIP
}

public enum PurchaseSourceEnum
{
    ShopOrThanksWindow,
    PremiumChoiceOrEndChapterWindow,
    ReduceTicketsWaitingWindow,
    ShopOrVIP
}

public enum EVIPWindowReferer
{
    MainScreen,
    Shop,
    SponsorWindow,
    EndChapterWindow
}

// товар магазина: NewCount - сколько даёт пакет, OldCount - сколько давал без акции, Profit - выгода в %
public class InAppData
{
    public EShopSection GameType;
    public int GameID;
    public string MarketID;
    public int NewCount;
    public int OldCount;
    public int Profit;

    public InAppData(EShopSection _type, int _id, string _market_id, int _new_count, int _old_count, int _profit)
    {
        GameType    = _type;
        GameID      = _id;
        MarketID    = _market_id;
        NewCount    = _new_count;
        OldCount    = _old_count;
        Profit      = _profit;
    }
}

public class WhatUserDidInTheShop
{
    public string PlayerBuyedItem;
    public string PlayerTriedToBuyItem;
    public bool PlayerScrolled;
    public float Duration;
    public bool PlayerOpenedVipPanel;
    public bool PlayerWatchedVideoAd;
}

public class WhatUserDidInTheVipPanel
{
    public bool PlayerAcceptedOffer;
}

public class OpenShopUserStats
{
    public int OpenedFromMenu;
    public int LastOpenedChapter;
    public int TotalChaptersCount;
    public int TotalShopOpenings;
    public int DiamondsCount;
    public int KeysCount;
    public string LastOpenedStory;
    public string LastPhraseTechID;
}
