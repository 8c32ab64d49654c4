/*
 * Keeps the one live book interface and forwards BookController's display calls to it. Init must
 * come first, because BuildUI hands the stored controller to each new interface. Every forwarding
 * method assumes BuildUI has already created BookUI.
 */
using UnityEngine;

//держит интерфейс открытой книги (префаб UI_<книга> из её бандла) и передаёт ему вызовы BookController
public class UIController : MonoBehaviour
{
    public UIBookInfo BookUI { get; private set; }

    private BookController BookC;

    public void Init(BookController _book_c)
    {
        BookC = _book_c;
    }

    public void BuildUI(string _book_id)
    {
        // A rebuild first runs the old interface's own cleanup and then destroys its object, so
        // only one book interface exists at a time.
        if (BookUI != null)
        {
            BookUI.Destroy();
            Destroy(BookUI.gameObject);
        }

        BundlesController _bc = BundlesController.instance;
        // The bundle's UI prefab must carry UIBookInfo on its root; otherwise GetComponent yields
        // null and Init throws.
        BookUI                = Instantiate(_bc.GetUIPrefab()).GetComponent<UIBookInfo>();
        BookUI.Init(_book_id, BookC, _bc.IsUIStandartized());
    }

    public void ChangleLocation(string _aid)
    {
        BookUI.ChangleLocation(_aid);
    }

    //порядок как в BundlesController.GetBookCurrenciesVars: ключи, премиум, валюты книги
    public void SetCurrenciesValue(int[] _values)
    {
        // Only the shorter of the two lengths is written. With 5 values and 3 labels, 3 labels are
        // set and the extra values are dropped; with fewer values, the remaining labels keep their
        // old text.
        for (int i = 0; i < _values.Length && i < BookUI.CurrenciesValues.Count; i++)
        {
            BookUI.CurrenciesValues[i].text = _values[i].ToString();
        }
    }

    public void ClearDialogEntries()
    {
        BookUI.ClearDialogEntries();
    }

    public void ShowAdditionalInfo(string _text)
    {
        BookUI.ShowNotification(_text);
    }

    public void ShowDialogueFragment(string _name, AJMetaCharacterData _ch, EChEmotion _emotion, string _text)
    {
        BookUI.ShowDialogueFragment(_name, _ch, _emotion, _text);
    }

    public void ShowIncreaseResourcesBlock(int _res_id, int _value)
    {
        BookUI.ShowIncreaseResourcesBlock(_res_id, _value);
    }

    public void ShowConsequencesBlock()
    {
        BookUI.ShowConsequencesBlock();
    }

    public void UpdateTimer(int _timer)
    {
        BookUI.UpdateTimer(_timer);
    }

    public void BuildDialogEntries(DialogChoice _choice)
    {
        BookUI.BuildDialogEntries(_choice);
    }
}
