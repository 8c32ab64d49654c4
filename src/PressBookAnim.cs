using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

//карточка книги в главном меню: нажатие масштабом и открытие по клику (выключенная карточка не реагирует)
public class PressBookAnim : ButtonScaleStates, IPointerClickHandler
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

    private Action OpenHandler;

    public void SetOpenHandler(Action _handler)
    {
        OpenHandler = _handler;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (OpenHandler != null)
        {
            OpenHandler();
        }
    }
}
