// Part of the stand-in of the Unity engine: pointer events (EventTrigger, IPointer*Handler), UnityEvent, and the dispatch of a tap.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> _call) { calls.Add(_call); }

        public void Invoke(T0 _arg)
        {
            foreach (UnityAction<T0> _call in calls.ToArray())
                _call(_arg);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData { }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    // as in Unity, the trigger is itself a handler that runs its entries of that event type
    public class EventTrigger : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        public class TriggerEvent : Events.UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent     callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        void Execute(EventTriggerType _id, BaseEventData _data)
        {
            foreach (Entry _entry in triggers.ToArray())
                if (_entry.eventID == _id)
                    _entry.callback.Invoke(_data);
        }

        /// <summary>
        /// Unity's EventTrigger also implements IPointerEnterHandler and IPointerExitHandler; this
        /// one does not, so PointerEnter and PointerExit entries never run.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) { Execute(EventTriggerType.PointerDown, eventData); }
        public void OnPointerUp(PointerEventData eventData) { Execute(EventTriggerType.PointerUp, eventData); }
        public void OnPointerClick(PointerEventData eventData) { Execute(EventTriggerType.PointerClick, eventData); }
    }

    // EngineHost.Tap: what Unity's ExecuteEvents does on a tap of _go (enabled handlers only, each exception logged)
    internal static class TapDispatcher
    {
        internal static void Tap(GameObject _go)
        {
            if (!_go.activeInHierarchy)
            {
                EngineHost.Report(new InvalidOperationException("a tap on the hidden object '" + _go.name + "'"));
                return;
            }
            var _data = new PointerEventData();
            Send<IPointerDownHandler>(_go, _h => _h.OnPointerDown(_data));
            Send<IPointerUpHandler>(_go, _h => _h.OnPointerUp(_data));
            Send<IPointerClickHandler>(_go, _h => _h.OnPointerClick(_data));
        }

        static void Send<T>(GameObject _go, Action<T> _call) where T : class
        {
            foreach (T _handler in _go.GetComponents<T>())
            {
                if (_handler is Behaviour _b && !_b.enabled)
                    continue;
                try
                {
                    _call(_handler);
                }
                catch (Exception _e)
                {
                    EngineHost.Report(_e);
                }
            }
        }
    }
}
