/*
 * Wraps the rewarded-video SDK: it is initialized once in Awake and advanced every frame with the
 * frame time. ShowRewardedVideo turns the book's sounds off before the video and back on in the
 * completion callback, then reports whether the video was watched.
 */
using System;
using RewardedAds;
using UnityEngine;

// Видео за награду через рекламную сеть; пока идёт ролик, звук книги выключен
public class AdController : MonoBehaviour
{
    private const string APP_KEY = "welrazo-stories-android";

    void Awake()
    {
        RewardedVideo.Init(APP_KEY);
    }

    void Update()
    {
        RewardedVideo.Tick(Time.deltaTime);
    }

    public bool CheckRewardedVideo()
    {
        return RewardedVideo.IsReady();
    }

    public void ShowRewardedVideo(Action<bool> _on_done)
    {
        BookController _book = GameController.instance.BookC;
        _book.SwitchSoundsStateBecauseOfAd(false);
        RewardedVideo.Show((bool _watched) =>
        {
            _book.SwitchSoundsStateBecauseOfAd(true);
            _on_done(_watched);
        });
    }
}
