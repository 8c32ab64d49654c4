using System;
using UnityEngine;

// Восстановление ключей: пока у игрока нет ключей, один ключ восстанавливается (часы - из A/B теста); таймер - в сохранении, переживает перезапуск
public class KeysController : MonoBehaviour
{
    public static KeysController Instance = null;

    private bool TimerRequested;
    private float CheckTimer;

    void Awake()
    {
        Instance = this;
    }

    //раз в секунду после загрузки каталога (A/B тесты известны): ключи тратятся и перед главой, и в книге
    void Update()
    {
        GameController _gc = GameController.instance;
        if (_gc == null || _gc.MenuUI.GameLoadingUI.isOpened() || (CheckTimer -= Time.deltaTime) > 0f)
        {
            return;
        }
        CheckTimer = 1f;
        CheckKeysCount((int)_gc.DataC.Keys, 0, true);
    }

    //_keys - ключей у игрока, _spent - сколько из них сейчас тратится; _check_timer - выдать восстановленный ключ, если время вышло
    public void CheckKeysCount(int _keys, int _spent, bool _check_timer)
    {
        GameController _gc          = GameController.instance;
        RecoveringKeysData _data    = GetData();
        bool _changed               = false;
        if (_check_timer && _data.IsRecoveringKeysActive && TimersController.Instance.GetLocalDiffInSeconds(_data.RecoveringNextKeyFinishTimer) <= 0)
        {
            _data.IsRecoveringKeysActive = false;
            _gc.DataC.ChangeCurrencies(0, 1, false);
            _keys++;
            CloseReduceWaitingLimitWindow();
            _changed                = true;
        }
        if (_keys - _spent > 0 && _data.IsRecoveringKeysActive)
        {
            //ключи появились (покупка, награда): ждать нечего
            _data.IsRecoveringKeysActive    = false;
            _changed                        = true;
        }
        else if (_keys - _spent <= 0 && !_data.IsRecoveringKeysActive && !TimerRequested)
        {
            StartRecovering();
        }
        if (_changed)
        {
            _gc.DataC.Save();
            _gc.NotificationC.UpdateAllNotifications();
        }
    }

    //ключи куплены из окна ожидания: ожидание закончено
    public void SetReduceWaitingSuccessPurchaseState()
    {
        CheckKeysCount((int)GameController.instance.DataC.Keys, 0, false);
    }

    //вместо ожидания - ключи: на верхнем блоке и в открытой книге
    public void CloseReduceWaitingLimitWindow()
    {
        GameController.instance.MenuUI.UpdateTopBlockCurrencies();
        GameController.instance.BookC.SyncCurrenciesValues();
    }

    private void StartRecovering()
    {
        int _hours                  = AB_Controller.GetABKeyRecoveringTimeInHours();
        TimerRequested              = true;
        TimersController.Instance.GetFinalTime(_hours * 3600, (long _ticks) =>
        {
            RecoveringKeysData _data            = GetData();
            TimerRequested                      = false;
            _data.IsRecoveringKeysActive        = true;
            _data.RecoveringNextKeyFinishTimer  = _ticks != -1 ? _ticks : DateTime.UtcNow.Ticks + _hours * TimeSpan.TicksPerHour;
            GameController.instance.DataC.Save();
            GameController.instance.NotificationC.UpdateAllNotifications();
        });
    }

    private RecoveringKeysData GetData()
    {
        return GameController.instance.DataC.Data.KeysData;
    }
}
