// Stand-in of the rewarded-video ad network SDK in its test mode: a test video is always ready, plays a few seconds and is reported watched.
using System;

namespace RewardedAds
{
    public static class RewardedVideo
    {
        const float VIDEO_SECONDS = 2f;

        static bool Initialized;
        static Action<bool> OnClosed;
        static float LeftSeconds;

        public static void Init(string _app_key)
        {
            Initialized = true;
            OnClosed    = null;
            Console.WriteLine("[Ads] initialized in test mode, app key " + _app_key);
        }

        public static bool IsReady()
        {
            return Initialized && OnClosed == null;
        }

        public static void Show(Action<bool> _on_closed)
        {
            if (!IsReady())
            {
                _on_closed(false);
                return;
            }
            OnClosed    = _on_closed;
            LeftSeconds = VIDEO_SECONDS;
            Console.WriteLine("[Ads] rewarded video started");
        }

        // обработчик SDK на главном потоке: игра вызывает его каждый кадр
        public static void Tick(float _delta_time)
        {
            if (OnClosed == null || (LeftSeconds -= _delta_time) > 0)
            {
                return;
            }
            Action<bool> _handler   = OnClosed;
            OnClosed                = null;
            Console.WriteLine("[Ads] rewarded video watched");
            _handler(true);
        }
    }
}
