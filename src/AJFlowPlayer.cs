/*
 * Holds the merged object table of the base and the current chapter, plus the book's integer
 * variables, and moves a cursor (Current) through the flow. Init must run before Play or Load, and
 * LoadChapterObjects before any id is resolved. Every step goes through Enter, which reports the
 * target's branches and then pauses, handing control to the callbacks. The controller answers with
 * Play(branch), which applies a chosen variant's instructions and enters the next object, or ends
 * the chapter when there are no branches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;

// Проигрыватель потока книги поверх JSON (Base.json + Flow.json главы): останавливается на каждом объекте,
// BookController решает, что с ним делать, и продолжает через Play(ветка)
public class AJFlowPlayer : MonoBehaviour
{
    public static AJFlowPlayer instance;

    public Dictionary<string, AJObj> ObjectsList = new Dictionary<string, AJObj>();

    private BookController                  BookC;
    private Action<AJObj>                   OnPaused;
    private Action<List<AJObj>>             OnBranchesUpdated;
    private AJObj                           Current;
    private Dictionary<string, ObscuredInt> Variables = new Dictionary<string, ObscuredInt>();

    void Awake()
    {
        instance = this;
    }

    public void Init(string _book_id, BookController _book_c, Action<AJObj> _on_paused, Action<List<AJObj>> _on_branches_updated, SafeCurrenciesData _wallet)
    {
        BookC             = _book_c;
        OnPaused          = _on_paused;
        OnBranchesUpdated = _on_branches_updated;
        Current           = null;
        Variables         = new Dictionary<string, ObscuredInt>();

        // Flattens every namespace into "Ns.Name" keys with their default values; SetPremiumVars
        // then overwrites the two currency keys with the wallet amounts.
        foreach (var _ns in BundlesController.instance.GetBaseJSONFile().GlobalVariables)
        {
            foreach (var _var in _ns.Value)
            {
                Variables[_ns.Key + "." + _var.Key] = _var.Value;
            }
        }

        SetPremiumVars(_wallet);
    }

    public void LoadChapterObjects()
    {
        ObjectsList = new Dictionary<string, AJObj>();

        // Base objects go in first, so a chapter object with the same Id replaces the base one.
        List<AJObj> _all = new List<AJObj>(BundlesController.instance.GetBaseJSONFile().Objects);
        _all.AddRange(BundlesController.instance.GetChapterFlowJSONFile().Objects);
        foreach (AJObj _obj in _all)
        {
            ObjectsList[_obj.Properties.Id] = _obj;
        }
    }

    public void Load(string _object_id)
    {
        // An unknown id throws KeyNotFoundException from the dictionary indexer.
        Enter(ObjectsList[_object_id]);
    }

    // 0 - дальше; у условия 0 - истина, 1 - ложь; у выбора - номер варианта. Нет выходов - глава закончилась
    public void Play(int _branch)
    {
        List<AJObj> _branches = GetBranches(Current);
        if (_branches.Count == 0)
        {
            BookC.EndCurrentChapter();
            return;
        }

        // A branch index at or past the number of branches throws.
        AJObj _next = _branches[_branch];

        // инструкции варианта выбора (цена) выполняются при переходе на него; автоматический читатель не платит
        if (_next.EType == AJType.DialogueFragment && !string.IsNullOrEmpty(_next.Properties.Expression) && !AIReader.Instance.isActive())
        {
            // Comparisons in the same Expression do not match the instruction pattern and are
            // skipped, so only =, += and -= statements change variables.
            foreach (string _stmt in _next.Properties.Expression.Split(';'))
            {
                AInstruction _instruction = new AInstruction(_stmt);
                if (!_instruction.BadParse)
                {
                    ApplyInstruction(_instruction);
                    SaveLoadData _save = GameController.instance.DataC.Data;
                    // Only relative changes to Currency.* variables are reported: "Currency.Gold
                    // -= 5" gives ChangeCurrency("Currency.Gold", -5), and "+= 5" gives 5.
                    if (_instruction.Variable.StartsWith("Currency.") && _instruction.ActionType != DInstuctionAction.Equal && _save.IsActiveChapter && _save.ChapterAnalytics != null)
                    {
                        _save.ChapterAnalytics.ChangeCurrency(_instruction.Variable, (_instruction.ActionType == DInstuctionAction.Decrement ? -1 : 1) * _instruction.Value);
                    }
                }
            }
        }

        Enter(_next);
    }

    public void ReplayCurrentObj()
    {
        Enter(Current);
    }

    // ветки сообщаются до паузы: обработчик паузы может сразу уйти дальше по потоку
    private void Enter(AJObj _obj)
    {
        Current = _obj;
        OnBranchesUpdated(GetBranches(_obj));
        OnPaused(_obj);
    }

    private List<AJObj> GetBranches(AJObj _obj)
    {
        if (_obj.EType == AJType.Jump)
        {
            // A Jump always has exactly one branch, its Target, whatever its Outputs hold.
            return new List<AJObj> { ObjectsList[_obj.Properties.Target] };
        }

        return _obj.Properties.Outputs.ConvertAll(_id => ObjectsList[_id]);
    }

    public string GetCurrentObjectId()
    {
        return Current.Properties.Id;
    }

    public string GetCurrentObjectTechId()
    {
        return Current.Properties.TechnicalName;
    }

    public AJType GetETypeByID(string _id)
    {
        return ObjectsList[_id].EType;
    }

    public string GetSpeakerDisplayName(string _speaker_aid)
    {
        return BundlesController.instance.GetChNameByAID(_speaker_aid);
    }

    public int GetVariableValueByName(string _name)
    {
        ObscuredInt _value;
        // Unknown names read as 0, so an instruction on an undeclared variable starts from 0.
        return Variables.TryGetValue(_name, out _value) ? (int)_value : 0;
    }

    public bool IsGlobalVariableExist(string _name)
    {
        return Variables.ContainsKey(_name);
    }

    public Dictionary<string, ObscuredInt> GetBookVariables()
    {
        // Returns the live dictionary itself, so changes made by the caller change the book's
        // state.
        return Variables;
    }

    public void UpdateBookVariables(Dictionary<string, int> _vars, SafeCurrenciesData _wallet)
    {
        foreach (var _var in _vars)
        {
            Variables[_var.Key] = _var.Value;
        }

        // Called after the loop so the wallet amounts override any saved Currency.Keys or
        // Currency.Premium.
        SetPremiumVars(_wallet);
    }

    public int[] GetPremiumVars()
    {
        return new int[] { GetVariableValueByName("Currency.Keys"), GetVariableValueByName("Currency.Premium") };
    }

    public void SetPremiumVars(SafeCurrenciesData _wallet)
    {
        Variables["Currency.Keys"]    = _wallet.Keys;
        Variables["Currency.Premium"] = _wallet.Diamonds;
    }

    public void ApplyInstruction(AInstruction _instruction)
    {
        // A missing variable gets created: "X.Y -= 3" on an unknown X.Y stores -3.
        int _old = GetVariableValueByName(_instruction.Variable);

        switch (_instruction.ActionType)
        {
            case DInstuctionAction.Equal:     Variables[_instruction.Variable] = _instruction.Value; break;
            case DInstuctionAction.Increment: Variables[_instruction.Variable] = _old + _instruction.Value; break;
            default:                          Variables[_instruction.Variable] = _old - _instruction.Value; break;
        }
    }
}
