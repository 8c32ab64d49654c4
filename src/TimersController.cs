using System;
using UnityEngine;

// Время сервера (защита от перевода часов): тики DateTime в UTC, поправка к местным часам запоминается
public class TimersController : MonoBehaviour
{
    public static TimersController Instance = null;

    private long ServerOffsetTicks;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        RequestServerTicks(_ticks => { });
    }

    // _handler получает текущие серверные тики или -1, если сервер недоступен
    private void RequestServerTicks(Action<long> _handler)
    {
        new ServerTimeRequest().StartAsync(ServerManager.SERVER_URL + "servertime", (long _ms_from_1900) =>
        {
            long _ticks         = new DateTime(1900, 1, 1).Ticks + _ms_from_1900 * TimeSpan.TicksPerMillisecond;
            ServerOffsetTicks   = _ticks - DateTime.UtcNow.Ticks;
            _handler(_ticks);
        }, (string _error) =>
        {
            Debug.LogWarning("server time: " + _error);
            _handler(-1);
        });
    }

    public void GetFinalTime(int _seconds, Action<long> _handler)
    {
        RequestServerTicks(_now => _handler(_now == -1 ? -1 : _now + _seconds * TimeSpan.TicksPerSecond));
    }

    public void GetRealDiffInSeconds(long _ticks, Action<bool, int> _handler)
    {
        RequestServerTicks(_now => _handler(_now != -1, _now == -1 ? 0 : ToSeconds(_ticks - _now)));
    }

    // секунды до _ticks по местным часам с последней известной поправкой; _utc_ticks = false - тики местного времени
    public int GetLocalDiffInSeconds(long _ticks, bool _utc_ticks = true, bool _not_negative = false)
    {
        long _now   = (_utc_ticks ? DateTime.UtcNow : DateTime.Now).Ticks + ServerOffsetTicks;
        int _diff   = ToSeconds(_ticks - _now);
        return _not_negative ? Mathf.Max(_diff, 0) : _diff;
    }

    private static int ToSeconds(long _ticks)
    {
        return (int)Math.Clamp(_ticks / TimeSpan.TicksPerSecond, int.MinValue, int.MaxValue);
    }
}
