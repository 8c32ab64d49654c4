// Stand-in of the phone's local notifications plugin: records and logs what the game schedules and cancels.
using System;
using System.Collections.Generic;

namespace LocalNotifications
{
    public class ScheduledNotification
    {
        public int      ID;
        public DateTime FireTimeUtc;
        public string   Title;
        public string   Text;
    }

    public static class PhoneNotifications
    {
        public static readonly List<ScheduledNotification> Scheduled = new List<ScheduledNotification>();
        public static readonly List<int> Cancelled = new List<int>();

        public static void Schedule(int _id, int _delay_seconds, string _title, string _text)
        {
            Scheduled.RemoveAll(_n => _n.ID == _id);
            Scheduled.Add(new ScheduledNotification { ID = _id, FireTimeUtc = DateTime.UtcNow.AddSeconds(_delay_seconds), Title = _title, Text = _text });
            Console.WriteLine("[Notifications] scheduled " + _id + " in " + _delay_seconds + " s: " + _text);
        }

        public static void Cancel(int _id)
        {
            Scheduled.RemoveAll(_n => _n.ID == _id);
            Cancelled.Add(_id);
            Console.WriteLine("[Notifications] cancelled " + _id);
        }
    }
}
