/*
 * Shows the loading splash with a fill bar and a percent label, and keeps an open flag that other
 * code such as KeysController polls to wait until loading ends.
 */
using UnityEngine;
using UnityEngine.UI;

// Заставка с прогрессом, пока игра загружается
public class GameLoadingScreenUI : MonoBehaviour
{
    public GameObject RootGO;
    public Image FillLineImg;
    public Text ProgressLabel;
    private bool isOpenedState;

    // заставка открыта с загрузки сцены
    void Awake()
    {
        isOpenedState = true;
    }

    public void Open()
    {
        RootGO.SetActiveRecursively(true);
        isOpenedState = true;
        SetLoadingLevel(0f);
    }

    public void SetLoadingLevel(float _level)
    {
        FillLineImg.fillAmount  = _level;
        // fillAmount takes 0 to 1: 0.456 fills 45.6% of the bar and the label shows 46.
        ProgressLabel.text      = string.Format(Localiz.G("LoadingProgress"), Mathf.RoundToInt(_level * 100f));
    }

    public void Close()
    {
        RootGO.SetActiveRecursively(false);
        isOpenedState = false;
    }

    public bool isOpened()
    {
        return isOpenedState;
    }
}
