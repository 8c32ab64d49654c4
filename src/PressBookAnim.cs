using UnityEngine;
using UnityEngine.UI;

//карточка книги в главном меню: нажатие и открытие по клику, как у ShopItemStates (выключенная карточка не реагирует)
public class PressBookAnim : ShopItemStates
{
    public RectTransform UpdatesWeeklyBlockTF,
                         FinishMarkBlockTF,
                         LockVIPBlockTF,
                         LockRegularBlockTF,
                         NewBlockTF;
    public Text          ProgressLabel,
                         NewLabel,
                         UpdWeeklyLabel;
    public Image         CoverImg,
                         BorderImg;
}
