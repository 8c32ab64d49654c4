using System;
using UnityEngine;

//окно книги перед чтением: обложка, название, описание главы, прогресс; чтение/продолжение и начать заново.
//Ведёт загрузку: оплата новой главы, спонсорский экран без VIP, скачивание бандлов, открытие книги.
public class PreBookUIController : MonoBehaviour
{
    public GameObject RootGO;

    private string BookID;
    private bool   isOpenedState;

    GameController GC
    {
        get { return GameController.instance; }
    }

    //_after_chapter_end: из окна конца главы, окно не показывается, сразу следует LoadNextChapter
    public void Open(string _id, bool _after_chapter_end)
    {
        BookID = _id;

        if (!_after_chapter_end)
        {
            isOpenedState = true;
            RootGO.SetActiveRecursively(true);
            Reload();
        }
    }

    //прогресс - как на карточке книги; данные книги берутся из сохранения, не из BookController
    public void Reload()
    {
        AvailableBookInfo _info = GC.ServerM.getBookInfoByID(BookID);
        int _max                = _info.Profile.GetAvailableChaptersCount(true);
        int _done               = GC.DataC.GetCurrentChapterInBook(BookID);
        Transform _root         = RootGO.transform;

        _root.ChildImg("Cover").sprite    = _info.PreviewInfo.GetPreviewCover();
        _root.ChildTxt("Name").text        = LocalizController.instance.GetBookName(BookID);
        _root.ChildTxt("Description").text = LocalizController.instance.GetBookChapterDescription(BookID, Math.Min(ChapterN(), _max));
        _root.ChildTxt("Progress").text    = _done + "/" + _max;
        _root.Find("ReadButton").ChildTxt("Text").text    = Localiz.Native(GC.DataC.GetBookData(BookID).WasCurrentChapterPaid ? "Продолжить" : "Читать");
        _root.Find("RestartButton").ChildTxt("Text").text = Localiz.Native("Начать заново");
    }

    //глава, на которой игрок (с 1), как BookController.GetActualChapterN, но не трогая данные открытой книги
    int ChapterN()
    {
        return GC.DataC.GetCurrentChapterInBook(BookID) + 1;
    }

    public void Close()
    {
        isOpenedState = false;
        RootGO.SetActive(false);
    }

    public bool isOpened()
    {
        return isOpenedState;
    }

    public void Adapt(float _height_ratio)
    {
        float _scale = Math.Min(1f, _height_ratio);
        RootGO.transform.localScale = new Vector3(_scale, _scale, _scale);
    }

    //кнопка "Читать"/"Продолжить" (false); true - возврат в книгу после магазина, открытого из истории: без спонсорского экрана
    public void ContinueHandler(bool _back_to_story)
    {
        if (_back_to_story)
        {
            Load(true);
            return;
        }

        SoundC.Play(GameSoundE.M_DefaultClick);

        AvailableBookInfo _info = GC.ServerM.getBookInfoByID(BookID);
        bool _vip               = ShopInfo.GetVIPSubscriptionState();
        int _ch_n               = ChapterN();

        if (_ch_n > _info.Profile.GetAvailableChaptersCount(_vip))
        {
            //глава ещё закрыта: без VIP предлагаем VIP, иначе ждём обновления
            if (!_vip && _ch_n <= _info.Profile.GetAvailableChaptersCount(true))
            {
                GC.MenuUI.VIPUI.Open(EVIPWindowReferer.MainScreen);
            }
            return;
        }

        Read(GC.DataC.GetBookData(BookID).WasCurrentChapterPaid);
    }

    //из окна конца главы (UIBookInfo.LoadNextChapter), после Open(id, true)
    public void LoadNextChapter(bool _continue)
    {
        Read(_continue);
    }

    public void RestartHandler()
    {
        SoundC.Play(GameSoundE.M_DefaultClick);

        if (GC.BookC.BookID == BookID)
        {
            GC.BookC.RestartAStory();
            return;
        }

        GC.DataC.RemoveBookData(BookID);
        Reload();
    }

    void Read(bool _continue)
    {
        if (!_continue && !PayForChapter())
        {
            return;
        }

        if (!ShopInfo.GetVIPSubscriptionState())
        {
            GC.MenuUI.SponsorUI.Launch(() => { Load(_continue); });
        }
        else
        {
            Load(_continue);
        }
    }

    //новая глава стоит ключ (или алмазы у книг, открываемых за алмазы); без них - магазин
    bool PayForChapter()
    {
        BookLoadData _data = GC.DataC.GetBookData(BookID);
        if (_data.WasCurrentChapterPaid)
        {
            return true;
        }

        AvailableBookInfo _info = GC.ServerM.getBookInfoByID(BookID);
        bool _diamonds          = _info.UnlockingForDiamonds;
        int _price              = _diamonds ? (_data.GetSnapshot(ESnapshotType.LastDialogPhrase) == null ? _info.DiamondsForUnlock : 0) : 1;

        if ((_diamonds ? (int)GC.DataC.Diamonds : (int)GC.DataC.Keys) < _price)
        {
            GC.MenuUI.OpenMainScreen();
            GC.MenuUI.OpenShopScreen(_diamonds);
            return false;
        }

        GC.DataC.ChangeCurrencies(_diamonds ? -_price : 0, _diamonds ? 0 : -_price, true);

        if (string.IsNullOrEmpty(GC.DataC.Data.Stats.PlayerFirstStory))
        {
            GC.DataC.Data.Stats.PlayerFirstStory = BookID;
            GC.DataC.Data.IsTutorialActive       = BookID;
        }

        //глава после конца предыдущей начнётся с точки входа (BookController.OpenBook)
        _data.WasCurrentChapterPaid      = true;
        _data.NeedToInitializeNewChapter = _data.GetSnapshot(ESnapshotType.LastDialogPhrase) != null;
        GC.DataC.SetBookData(BookID, _data);
        return true;
    }

    void Load(bool _continue)
    {
        string _id               = BookID;
        int _ch_n                = GC.BookC.GetActualChapterN(_id);
        MenuUIController _mui    = GC.MenuUI;
        BundlesController _bc    = BundlesController.instance;

        Action _open = () =>
        {
            _mui.HideMainScreen();
            Close();
            GC.BookC.OpenBook(_id, _continue);
        };

        //продолжение уже загруженной главы: просто вернуться в книгу
        if (_continue && GC.BookC.BookID == _id && _bc.IsBookLoaded())
        {
            _open();
            return;
        }

        Action<string> _error = (string _err) =>
        {
            GC.BookC.ClearLastBook(); //в следующий раз книга загрузится заново
            _mui.SetEndLoadingFunc(null);
            _mui.HideLoadingScreen();
            _mui.OpenMainScreen();
            _mui.OpenDowloadBundleError(_err, null);
        };

        _mui.ShowLoadingScreen(_id);
        _mui.SetLoadinScreenProgress(0);
        _mui.SetEndLoadingFunc(_open);

        //скачанное раньше BundlesManager берёт из памяти; половина полосы - bin и ресурсы, половина - главы
        _bc.LoadBook(_id, _continue, (bool _book_ok) =>
        {
            _bc.LoadChapter(_ch_n, _continue, (bool _ok) => { _mui.HideLoadingScreen(); },
                            (float _p) => { _mui.SetLoadinScreenProgress(50 + Mathf.RoundToInt(_p * 50f)); }, _error);
        },
        (float _p) => { _mui.SetLoadinScreenProgress(Mathf.RoundToInt(_p * 50f)); }, _error);
    }
}
