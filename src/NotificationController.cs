/*
 * Rebuilds the two local reminders from the save each time it is called: both are cancelled, then,
 * if the player agreed to pushes, the key reminder is set while key recovery runs and the diamond
 * reminder once the daily free diamond limit is reached.
 */
using LocalNotifications;
using UnityEngine;

// Локальные напоминания (если игрок согласился на них): ключ восстановлен, бесплатные алмазы снова доступны
public class NotificationController : MonoBehaviour
{
    private const int KEY_RESTORED_ID   = 1;
    private const int FREE_DIAMONDS_ID  = 2;

    public void UpdateAllNotifications()
    {
        SaveLoadData _data              = GameController.instance.DataC.Data;
        // Cancelling first means a finished or refused state leaves no old reminder.
        PhoneNotifications.Cancel(KEY_RESTORED_ID);
        PhoneNotifications.Cancel(FREE_DIAMONDS_ID);
        if (!_data.Stats.PlayerConfirmedPush)
        {
            return;
        }
        if (_data.KeysData.IsRecoveringKeysActive)
        {
            Schedule(KEY_RESTORED_ID, _data.KeysData.RecoveringNextKeyFinishTimer, Localiz.Native("Ключ восстановлен!"), Localiz.Native("Продолжи свою историю."));
        }
        if (_data.AdData.GetDiamonds_DayCount >= ShopUIController.BONUS_DIAMONDS_COUNT)
        {
            Schedule(FREE_DIAMONDS_ID, (long)_data.AdData.GetDiamonds_DayEnd, Localiz.Native("Бесплатные алмазы"), Localiz.Native("Снова можно получить алмазы за просмотр видео!"));
        }
    }

    private void Schedule(int _id, long _utc_ticks, string _title, string _text)
    {
        // The target is in UTC ticks; a time already passed gives no reminder.
        int _seconds                    = TimersController.Instance.GetLocalDiffInSeconds(_utc_ticks);
        if (_seconds > 0)
        {
            PhoneNotifications.Schedule(_id, _seconds, _title, _text);
        }
    }
}
