/*
 * Drives the book by itself as a depth-first walk over every fork. Each handler reacts to what the
 * book just showed and stores a single NextStep, which Update runs at most once per frame. The
 * step either continues after a fragment, takes the next untried branch at a fork, or reloads the
 * snapshot of the latest fork that still has untried branches. Forks, ForkSnaps and ForkOrder
 * share fork ids and are reset by StartReading, and reading stops when no fork has branches left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Автоматический читатель для тестировщиков: читает главу сам, проходя все ветки выборов и условий
// (возврат к снимку развилки), пропускает уже показанные фрагменты; ничего не сохраняет. В игре выключен.
public class AIReader : MonoBehaviour
{
    public static AIReader Instance;

    public bool SwitchedOn = false;

    private bool                              Reading;
    private HashSet<string>                   ShownDFs  = new HashSet<string>();
    private Dictionary<string, int[]>         Forks     = new Dictionary<string, int[]>(); // id -> {взято веток, всего}
    private Dictionary<string, StorySnapshot> ForkSnaps = new Dictionary<string, StorySnapshot>();
    private List<string>                      ForkOrder = new List<string>();
    private Action                            NextStep;

    void Awake()
    {
        Instance = this;
    }

    public bool isActive()
    {
        return SwitchedOn && Reading;
    }

    public void StartReading()
    {
        if (!SwitchedOn)
        {
            return;
        }

        Reading   = true;
        ShownDFs  = new HashSet<string>();
        Forks     = new Dictionary<string, int[]>();
        ForkSnaps = new Dictionary<string, StorySnapshot>();
        ForkOrder = new List<string>();
        NextStep  = ContinueBook;
    }

    public bool HasDFBeenShown(string _obj_id)
    {
        return ShownDFs.Contains(_obj_id);
    }

    public void DFHasBeenShownHandler()
    {
        if (!isActive())
        {
            return;
        }

        ShownDFs.Add(AJFlowPlayer.instance.GetCurrentObjectId());
        NextStep = ContinueBook;
    }

    public void ChoiceHasBeenShownHandler(bool _is_choice, string _id, StorySnapshot _snapshot, int _branches)
    {
        if (!isActive())
        {
            return;
        }

        int[] _fork;
        // The snapshot is stored only on the first visit, so every return to this fork reloads the
        // state from before any of its branches was taken.
        if (!Forks.TryGetValue(_id, out _fork))
        {
            _fork           = new int[] { 0, _branches };
            Forks[_id]      = _fork;
            ForkSnaps[_id]  = _snapshot;
            ForkOrder.Add(_id);
        }

        // все ветки этой развилки уже пройдены - путь закончен
        if (_fork[0] >= _fork[1])
        {
            EndChapterOrFinishJumpHandler();
            return;
        }

        // Post-increment: a fork of 3 branches gives branch 0, then 1, then 2 on later visits; the
        // fourth visit finds {3,3} and backtracks.
        int _branch = _fork[0]++;
        if (_is_choice)
        {
            NextStep = () => GameController.instance.BookC.ChooseChoiceEntryHandler(_branch);
        }
        else
        {
            NextStep = () => AJFlowPlayer.instance.Play(_branch);
        }
    }

    public void EndChapterOrFinishJumpHandler()
    {
        if (!isActive())
        {
            return;
        }

        // FindLast picks the most recently first-seen fork that still has untried branches, so
        // inner forks are exhausted before the forks that led to them.
        string _fork_id = ForkOrder.FindLast(_id => Forks[_id][0] < Forks[_id][1]);
        if (_fork_id == null)
        {
            Reading  = false;
            NextStep = null;
            Debug.Log("AIReader: all branches have been read");
            return;
        }

        NextStep = () => GameController.instance.BookC.AIReaderLoadSnapshot(ForkSnaps[_fork_id]);
    }

    private void ContinueBook()
    {
        GameController.instance.BookC.Continue();
    }

    void Update()
    {
        if (isActive() && NextStep != null)
        {
            // NextStep is cleared before the call, so the step, or a handler it triggers
            // synchronously, can set the following step without having it wiped.
            Action _step = NextStep;
            NextStep     = null;
            _step();
        }
    }
}
