/*
 * Small data holders for the book interface: a timed resource plate record, inspector-set settings
 * for a karma indicator, and a sprite set for book buttons.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

//всплывающая плашка "+N" ресурса, живёт Timer секунд
public class IncreaseResEvent
{
    public RectTransform PlateTF;
    public float         Timer;

    public IncreaseResEvent(RectTransform _plate, float _seconds)
    {
        PlateTF = _plate;
        Timer   = _seconds;
    }
}

[Serializable]
public class KarmaUIInfo
{
    public string   KarmaVariable;
    public Image    KarmaImg;
    public int      GoodBorder;
    public int      BadBorder;
    public int      TopLimit;
    public Sprite[] States; //bad, normal, good
}

[Serializable]
public class UIBookButtonSpritesData
{
    public Sprite[] States;
}
