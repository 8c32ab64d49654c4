/*
 * Turns the current fragment and its branches into a displayable choice: its type, localized menu
 * text and one entry per branch. Entries keep branch order, so an entry's index is the branch
 * index passed to AJFlowPlayer.Play. Each branch's Expression decides whether its entry is simple,
 * conditional, priced, or both. The resource checks run once, when the choice is built.
 */
using System.Collections.Generic;

public enum EDialogChoiceType
{
    Common,
    WithTimer
}

// Simple..WithMultiCondition - виды вариантов; WithKeyPrice и WithTicketsPrice - только коды спрайтов UI (вне 1..число местных валют и не -2)
public enum EChoiceEntryType
{
    Simple             = 0,
    WithCondition      = 1,
    WithPrice          = 2,
    WithMultiCondition = 3,
    WithKeyPrice       = -10,
    WithTicketsPrice   = -11
}

public class ChoiceEntry
{
    public EChoiceEntryType Type;
    public string           Text;
}

public class ChoiceEntryWithCondition : ChoiceEntry
{
    public bool   CompareResult;
    public int    CompareValue;
    public int    CompareDisplayValue;
    public string CompareCurrency;
}

public class ChoiceEntryWithPrice : ChoiceEntry
{
    public bool   EnoughResources;
    public string PriceCurrency;
    public int    PriceValue;
}

public class ChoiceEntryWithMultiCondition : ChoiceEntryWithPrice
{
    public bool CompareResult;
}

// Выбор из веток фрагмента. Вариант - цель ветки (DialogueFragment): Text - текст варианта; в Expression через ';'
// условие на валюту ("Currency.Gold >= 3") и/или цена ("Currency.Premium -= 5", списывается при выборе).
// Таймер и вопрос (MenuText) берутся у корневого фрагмента (Timer: true - случайный выбор через 10 с). Не [Serializable]!
public class DialogChoice
{
    public ChoiceEntry[]       Entries;
    public EDialogChoiceType   Type;
    public string              RootTechID;
    public AJMetaCharacterData SpeakerData;
    public string              SpeakerLocalizedName;
    public string              MenuText;

    public DialogChoice(string _root_tech_id, List<AJObj> _branches, string _player_name, string _speaker_localized_name, AJMetaCharacterData _speaker)
    {
        AJFlowPlayer _fp   = AJFlowPlayer.instance;
        // The root is whatever object the flow player is on now, so the choice must be built while
        // paused on its root fragment.
        AJObj        _root = _fp.ObjectsList[_fp.GetCurrentObjectId()];

        RootTechID           = _root_tech_id;
        SpeakerData          = _speaker;
        SpeakerLocalizedName = _speaker_localized_name;
        Type                 = _root.Properties.Timer ? EDialogChoiceType.WithTimer : EDialogChoiceType.Common;
        // Only the exact placeholders "pname" and "Pname" are replaced by the player's name.
        MenuText             = LocalizController.instance.GetBookLocalizString(_root.Properties.Text).Replace("pname", _player_name).Replace("Pname", _player_name);
        Entries              = _branches.ConvertAll(BuildEntry).ToArray();
    }

    static string CurrencyName(string _variable)
    {
        // "Currency.Gold" gives "gold"; with no dot, IndexOf returns -1 and the whole name is
        // lowercased.
        return _variable.Substring(_variable.IndexOf('.') + 1).ToLower();
    }

    static ChoiceEntry BuildEntry(AJObj _branch)
    {
        ACondition   _cond   = null;
        AInstruction _price  = null;
        bool         _result = true;

        // A null Expression becomes one empty statement that parses as neither kind, giving a
        // Simple entry.
        foreach (string _stmt in (_branch.Properties.Expression ?? string.Empty).Split(';'))
        {
            // Each statement is tried as both kinds. A comparison never matches the instruction
            // pattern and an assignment never matches the comparison pattern, so at most one parse
            // succeeds.
            ACondition   _c = new ACondition(_stmt);
            AInstruction _i = new AInstruction(_stmt);
            if (!_c.BadParse)
            {
                // Only the first condition is kept for display, but every condition is ANDed into
                // the result.
                _cond   = _cond ?? _c;
                _result = _result && BookController.CheckChoiceCondition(CurrencyName(_c.Variable), _c.Value, _c.CompareType);
            }
            else if (!_i.BadParse && _i.ActionType == DInstuctionAction.Decrement)
            {
                // Only -= counts as a price, and the last one wins; = and += are ignored here but
                // applied by Play when the variant is taken.
                _price = _i;
            }
        }

        string      _text = LocalizController.instance.GetBookLocalizString(_branch.Properties.Text);
        ChoiceEntry _entry;

        if (_price != null)
        {
            ChoiceEntryWithPrice _pe = _cond == null ? new ChoiceEntryWithPrice { Type = EChoiceEntryType.WithPrice } : new ChoiceEntryWithMultiCondition { Type = EChoiceEntryType.WithMultiCondition };
            _pe.PriceCurrency        = CurrencyName(_price.Variable);
            _pe.PriceValue           = _price.Value;
            _pe.EnoughResources      = BookController.CheckChoiceCondition(_pe.PriceCurrency, _price.Value, EChoiceEntryCompareType.MoreOrEqual);
            if (_cond != null)
            {
                // With both a condition and a price, both flags become the AND of all conditions
                // and the MoreOrEqual check of the price amount.
                _pe.EnoughResources = ((ChoiceEntryWithMultiCondition)_pe).CompareResult = _result && _pe.EnoughResources;
            }
            _entry = _pe;
        }
        else if (_cond != null)
        {
            // Strict comparisons are shown as an inclusive figure: "> 3" shows 4 and "< 3" shows
            // 2, while the other operators show 3.
            _entry = new ChoiceEntryWithCondition
            {
                Type                = EChoiceEntryType.WithCondition,
                CompareResult       = _result,
                CompareValue        = _cond.Value,
                CompareDisplayValue = _cond.Value + (_cond.CompareType == EChoiceEntryCompareType.More ? 1 : (_cond.CompareType == EChoiceEntryCompareType.Less ? -1 : 0)),
                CompareCurrency     = CurrencyName(_cond.Variable)
            };
        }
        else
        {
            _entry = new ChoiceEntry { Type = EChoiceEntryType.Simple };
        }

        _entry.Text = _text;
        return _entry;
    }
}
