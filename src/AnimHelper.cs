/*
 * Runs a set of timed UI animations as one coroutine. Each frame it calls every started
 * animation's Progress with its local progress, and it calls the end callback once all of them
 * have finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class AnimHelper
{
    //каждая анимация получает p от 0 до 1 на своём отрезке [Start, Start + Duration] игрового времени
    public static IEnumerator PlanAnimCombination(List<RT_UIAnimComb> _anims, Action _on_end)
    {
        float _time     = 0f;
        // An empty list skips the loop and calls _on_end in the same frame.
        int _left       = _anims.Count;
        bool[] _done    = new bool[_anims.Count];

        while (_left > 0)
        {
            for (int i = 0; i < _anims.Count; i++)
            {
                RT_UIAnimComb _a = _anims[i];
                if (_done[i] || _time < _a.Start)
                {
                    continue;
                }

                // Start 0.5 and Duration 1 at time 1.0 give p = 0.5; a zero duration gives 1 at
                // once, and the clamp makes each animation's final call exactly 1.
                float _p = _a.Duration > 0f ? Mathf.Clamp((_time - _a.Start) / _a.Duration, 0f, 1f) : 1f;
                _a.Progress(_p);
                if (_p >= 1f)
                {
                    _done[i] = true;
                    _left--;
                }
            }

            if (_left > 0)
            {
                yield return null;
                _time += Time.deltaTime;
            }
        }

        if (_on_end != null)
        {
            _on_end();
        }
    }
}

public class RT_UIAnimComb
{
    public Action<float> Progress;
    public float         Start;
    public float         Duration;

    public RT_UIAnimComb(Action<float> _progress, float _start, float _duration)
    {
        Progress = _progress;
        Start    = _start;
        Duration = _duration;
    }
}
