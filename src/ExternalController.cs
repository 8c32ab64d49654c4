/*
 * Checks that the game server answers by requesting its servertime endpoint, then runs the online
 * or the offline callback.
 */
using System;
using UnityEngine;

// Быстрая проверка связи с сервером игры
public class ExternalController : MonoBehaviour
{
    // _show_loading - на время проверки показать лёгкую загрузку
    public void LightCheckInternetWrapper(Action _online, Action _offline, bool _show_loading = false)
    {
        MenuUIController _ui = GameController.instance.MenuUI;
        if (_show_loading)
        {
            _ui.VisibleLightLoading(true);
        }
        // Both outcomes go through this, so the optional loading indicator is hidden before either
        // callback runs.
        Action<Action> _finish = (Action _result) =>
        {
            if (_show_loading)
            {
                _ui.VisibleLightLoading(false);
            }
            _result();
        };
        new ServerGetRequest().StartAsync(ServerManager.SERVER_URL + "servertime", _text => _finish(_online), _error => _finish(_offline));
    }
}
