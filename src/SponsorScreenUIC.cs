/*
 * Shows a sponsor screen whose countdown runs for five seconds of scaled frame time and then plays
 * a rewarded video. Launch resets the state and stores the end handler, and Update advances the
 * countdown unless it is paused or ended. Skip pauses the countdown and opens the VIP window, and
 * Continue resumes it. EndHandler runs after the video, or when Close is passed true.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class SponsorScreenUIC : MonoBehaviour
{
    public GameObject RootGO;
    public Text MainLabel;
    public Image TimerFillArea;
    public RectTransform TimerArrow;
    
    private float Progress;
    private bool Launched;
    private bool Paused;
    private bool Ended;
    
    private Action EndHandler;
    
    private bool isOpenedState;
    
    
    
    
    public void Launch(Action _end_handler)
    {
        Launched   = true;
        Paused     = false;
        Ended      = false;
        Progress   = 0.0f;
        
        isOpenedState = true;
        
        RootGO.gameObject.SetActiveRecursively(true);
        
        MainLabel.text = Localiz.G("SponsorMainLabel");
        HelpUI.ChildTxt(RootGO.transform.Find("Button"), "Text").text = Localiz.G("SponsorSkipButton");
        
        EndHandler = _end_handler;
    }
    
    
    
    
    public void Adapt()
    {
        // Scale is height/width times 3/4, so a screen with a 4:3 height-to-width ratio gets 1;
        // for example, 1080 wide by 1920 high gives 1.78 × 0.75 = 1.33.
        float ratio = (float)Screen.height / Screen.width;
        float difference = (4.0f/3.0f) / ratio;
        float scale = ( 1.0f / difference );
        RootGO.transform.localScale = new Vector3(scale, scale, scale);
        
        if (scale > 1.5f)
        {
            // The label scale works out to 1/((scale-2)^2+1), which gives 1 at scale 2, 0.5 at
            // scale 3 and 0.8 at scale 1.5.
            float text_scale = scale - 1;
            text_scale--;
            text_scale *= text_scale;
            text_scale++;
            text_scale = 1 / text_scale;
            MainLabel.transform.localScale = new Vector3(text_scale, text_scale, text_scale);
        }
    }
    
    
    
    public void Close(bool _after_buying_subscription = false)
    {
        RootGO.gameObject.SetActive(false);
        
        if (_after_buying_subscription)
            EndHandler();
        
        isOpenedState = false;
    }



    public bool isOpened()
    {
        return isOpenedState;
    }
    
    
    
    public void Skip()
    {
        Paused = true;
        GameController.instance.MenuUI.VIPUI.Open(EVIPWindowReferer.SponsorWindow);
    }
    
    
    
    public void Continue()
    {
        Paused = false;
    }
    
    
    
    private void ShowAd()
    {
        Ended = true;
        RootGO.transform.Find("Button").gameObject.SetActive(false);
        RootGO.transform.Find("TimerBack").gameObject.SetActive(false);
        // EndHandler runs after the video whether or not it succeeded.
        GameController.instance.AdControl.ShowRewardedVideo(delegate(bool success) 
        {
            Close(false);
            EndHandler();
        });
    }



    public void Update()
    {
        if (!Launched || Paused || Ended)
            return;
        
        Progress += Time.deltaTime / 5.0f;
        
        if (Progress >= 1.0f)
            ShowAd();
        
        TimerFillArea.fillAmount = 1.0f - Progress;
        // The arrow starts at -46.5 degrees and makes one full turn over the countdown.
        TimerArrow.localEulerAngles = new Vector3(0,0, -46.5f + 360.0f * Progress);
    }
}
