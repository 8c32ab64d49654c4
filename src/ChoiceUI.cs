/*
 * Keeps the on-screen lines of one choice and their press feedback. Each entry scales its line and
 * any extra parts to 97% while pressed. ChoiceUIData remembers the last pressed index so that
 * Choose runs that entry's callback. Destroy removes the lines and resets the list for the next
 * choice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public enum ChoiceEntryUIState
{
    Pressed,
    Idle
}

//нажимаемая часть строки выбора: нажатая чуть уменьшается
public class ChoiceInteractableOject
{
    private Transform TF;
    private Vector3   StartLS;

    public ChoiceInteractableOject(Transform _tf)
    {
        TF      = _tf;
        StartLS = _tf.localScale;
    }

    public void SetState(ChoiceEntryUIState _state)
    {
        TF.localScale = StartLS * (_state == ChoiceEntryUIState.Pressed ? 0.97f : 1f);
    }
}

public class ChoiceUIEntry
{
    public GameObject Line;

    private List<ChoiceInteractableOject> Parts;
    private Action OnChoose;

    public ChoiceUIEntry(GameObject _line, List<ChoiceInteractableOject> _extra, Action _on_choose)
    {
        Line     = _line;
        OnChoose = _on_choose;
        Parts    = new List<ChoiceInteractableOject>(_extra);
        // The line itself is always a part, added after the extra ones, so pressing scales it too.
        Parts.Add(new ChoiceInteractableOject(_line.transform));
    }

    public void SetState(ChoiceEntryUIState _state)
    {
        for (int i = 0; i < Parts.Count; i++)
        {
            Parts[i].SetState(_state);
        }
    }

    public void Choose()
    {
        OnChoose();
    }
}

//строки текущего выбора; Choose выбирает строку, нажатую последней
public class ChoiceUIData
{
    private List<ChoiceUIEntry> Entries = new List<ChoiceUIEntry>();
    private int PressedIndex = -1;

    public void AddChoice(ChoiceUIEntry _entry)
    {
        Entries.Add(_entry);
    }

    public void SetState(int _index, ChoiceEntryUIState _state)
    {
        Entries[_index].SetState(_state);

        // Setting Idle does not clear PressedIndex, so a released line is still the one chosen.
        if (_state == ChoiceEntryUIState.Pressed)
        {
            PressedIndex = _index;
        }
    }

    public void Choose()
    {
        if (PressedIndex < 0)
        {
            return;
        }

        ChoiceUIEntry _entry    = Entries[PressedIndex];
        // Reset before the callback runs, so a second Choose during or after it does nothing until
        // another press.
        PressedIndex            = -1;
        _entry.SetState(ChoiceEntryUIState.Idle);
        _entry.Choose();
    }

    public void Destroy()
    {
        for (int i = 0; i < Entries.Count; i++)
        {
            GameObject.Destroy(Entries[i].Line);
        }

        Entries.Clear();
        PressedIndex = -1;
    }
}
