using UnityEngine;
using UnityEngine.UI;

//строка жанра в главном меню: ссылки на её части
public class UICategoryPattern : MonoBehaviour
{
    public RectTransform ContentRTF;
    public RectTransform BookPatternRTF;
    public Image         TitleBckgImg;
    public Text          TitleLabel;
}
