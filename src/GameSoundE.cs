// Порядок = порядок клипов в SoundController.Clips
public enum GameSoundE
{
    /// <summary>
    /// Values run from 0 here upward by one, so inserting a member renumbers every later one.
    /// </summary>
    M_DefaultClick,
    M_CloseOrReturnClick,
    M_OpenSettingsClick,
    M_OpenShopClick,
    M_ShopItemClickLow,
    M_ShopItemClickHeavy,
    M_OpenPreBookWindowClick,
    B_DialogChoiceClickPremium,
    B_DialogChoiceClickRegular,
    B_DialogChoiceClickRegularTimer,
    B_PhraseClick
}
