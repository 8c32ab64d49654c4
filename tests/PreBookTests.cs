/*
 * Drives the window shown before reading a book and the loading of the Sample book through
 * GameFixture and EngineHost, calling controller handlers directly or tapping scene objects, then
 * advancing frames until a condition holds or a frame budget runs out. The first test walks the
 * paths a player can take from that window: no keys, a failed download, and a paid chapter that
 * opens. The second uses one data folder for two boots, so progress written in the first run must
 * be read back in the second. Both end with GameFixture.NoErrors, so any error logged by the
 * engine fails the test.
 */
using UnityEngine;
using Xunit;

// Окно книги перед чтением и загрузка книги; выход из книги и возвращение
public class PreBookTests
{
    static GameController GC => GameController.instance;
    static MenuUIController Menu => GameController.instance.MenuUI;
    static PreBookUIController PreBook => GameController.instance.MenuUI.PreBookUI;
    static BookController Book => GameController.instance.BookC;
    /// <summary>
    /// Reads the title shown in the "Name" text under the window's root, which the tests compare
    /// with the localized book name.
    /// </summary>
    static string PreBookName => PreBook.RootGO.transform.ChildTxt("Name").text;

    // карточки книг строки _row главного экрана (0 - "недавние")
    static List<GameObject> Cards(int _row)
    {
        // Rows are the siblings of the "recent" block; only active ones that carry a
        // UICategoryPattern count, so _row indexes visible rows only and throws if fewer are
        // active.
        Transform _rows = Menu.GenreBlockRecent.parent;
        List<Transform> _active = new List<Transform>();
        for (int i = 0; i < _rows.childCount; i++)
        {
            Transform _r = _rows.GetChild(i);
            if (_r.gameObject.activeSelf && _r.gameObject.GetComponents<UICategoryPattern>().Length > 0)
                _active.Add(_r);
        }
        List<GameObject> _cards = new List<GameObject>();
        // A row's cards are its children with a PressBookAnim; other children such as headers are
        // skipped, so index 0 is the first card.
        for (int i = 0; i < _active[_row].childCount; i++)
        {
            GameObject _c = _active[_row].GetChild(i).gameObject;
            if (_c.GetComponents<PressBookAnim>().Length > 0)
                _cards.Add(_c);
        }
        return _cards;
    }

    // первая карточка первого жанра - книга Sample
    static GameObject TapSample()
    {
        // Row 1 is the first visible row after "recent", so this relies on Sample being its first
        // card.
        GameObject _card = Cards(1)[0];
        EngineHost.Tap(_card);
        Assert.True(PreBook.isOpened());
        Assert.Equal(LocalizController.instance.GetBookName("Sample"), PreBookName);
        return _card;
    }

    static void Read()
    {
        // With the argument false the read goes through the sponsor screen, which these tests
        // expect for a player without VIP.
        PreBook.ContinueHandler(false);
        Assert.True(Menu.SponsorUI.isOpened(), "no sponsor screen for a free player");
        // The two waits bracket the sponsor countdown: at 4.8 s the screen and the rewarded video
        // are still there, and at 5.2 s the video check is false, so the countdown ends between
        // those two times.
        EngineHost.RunSeconds(4.8f);
        Assert.True(Menu.SponsorUI.isOpened() && GC.AdControl.CheckRewardedVideo(), "the countdown is shorter than 5 s");
        EngineHost.RunSeconds(0.4f);
        Assert.False(GC.AdControl.CheckRewardedVideo(), "no video after the countdown");
        // The budget is counted in frames, so slow bundle loading from the in-process server still
        // fits.
        Assert.True(EngineHost.RunUntil(() => Book.IsOpeningRightNow, 3000), "the book did not open");
        Assert.False(Menu.SponsorUI.isOpened() || Menu.isLoadingScreenOpened());
        Assert.False(Menu.MainScreen.activeSelf || PreBook.isOpened());
    }

    [Fact]
    public void PreBookWindowAndStartingToRead()
    {
        GameFixture.Boot();
        PressBookAnim _card = TapSample().GetComponent<PressBookAnim>();
        Transform _root = PreBook.RootGO.transform;
        Assert.Equal(_card.ProgressLabel.text, _root.ChildTxt("Progress").text);
        Assert.Equal(_card.CoverImg.sprite, _root.ChildImg("Cover").sprite);
        Assert.Equal(LocalizController.instance.GetBookChapterDescription("Sample", 1), _root.ChildTxt("Description").text);

        // без ключей новая глава ведёт в магазин ключей
        int _keys = GC.DataC.Keys;
        // Subtracting the current key count leaves zero keys; the matching call after the shop
        // closes adds the same count back, so the later steps start with the original balance.
        GC.DataC.ChangeCurrencies(0, -_keys, true);
        PreBook.ContinueHandler(false);
        Assert.True(EngineHost.RunUntil(() => Menu.ShopUI.isOpened(), 300), "no shop without keys");
        Assert.False(Menu.SponsorUI.isOpened());
        Menu.CloseShopScreen();
        GC.DataC.ChangeCurrencies(0, _keys, true);

        // спонсорский экран: "пропустить" - окно VIP, его закрытие - отсчёт и реклама; скачивание не удалось - окно ошибки
        GameFixture.ServerDown();
        // The proxy now points at the discard port, so the bundle download that follows the VIP
        // window must fail.
        PreBook.ContinueHandler(false);
        Assert.True(Menu.SponsorUI.isOpened());
        Menu.SponsorUI.Skip();
        Assert.True(Menu.VIPUI.isOpened());
        Menu.VIPUI.Close();
        Assert.True(EngineHost.RunUntil(() => Menu.InformationWindowRoot.ChildTxt("Text").text.Contains("Ошибка скачивания"), 600), "no download error");
        Assert.False(Menu.isLoadingScreenOpened() || Book.IsOpeningRightNow);
        // The key is already spent although the download failed, which is why the later successful
        // read expects the same balance and no second charge.
        Assert.Equal(_keys - 1, (int)GC.DataC.Keys);
        Menu.CloseInformationWindowByBigButton();

        // второй BundlesController (сцена загружена ещё раз) уничтожается, менеджеры остаются у первого
        GameObject _second = new GameObject("BundlesController");
        _second.AddComponent<BundlesController>();
        // One frame lets the new component start up; Unity's overloaded equality then reports the
        // destroyed object as null.
        EngineHost.RunFrames(1);
        Assert.True(_second == null);

        // оплаченная глава: ключ больше не тратится, бандлы скачиваются, книга открывается
        GameFixture.ServerUp();
        // Same window, same chapter, now with the server reachable.
        Read();
        // A full fill line shows that the loading screen reached the end before it closed.
        Assert.Equal(1f, Menu.LoadingScreenFillLine.fillAmount);
        Assert.Equal("Sample", Book.BookID);
        Assert.Equal(_keys - 1, (int)GC.DataC.Keys);
        GameFixture.NoErrors();
    }

    [Fact]
    public void LeavingAndComingBack()
    {
        // The folder is created once and passed to both boots, so the second launch reads the save
        // the first one wrote.
        string _folder = GameFixture.NewDataFolder();
        GameFixture.Boot(_folder);
        TapSample();
        Read();
        UIBookInfo _ui = Book.GetBookUIC();
        _ui.AcceptNameHandler();
        _ui.AcceptChoosingLook();
        GameObject _wrapper = _ui.RootTF.Find("TopAndCharacter").Find("Root").Find("ContinueHandlerWrapper").gameObject;
        // Each tap advances the dialogue; before each one the loop waits up to 300 frames for the
        // wrapper to become active again, since it is hidden while text appears.
        for (int i = 0; i < 3; i++)
        {
            Assert.True(EngineHost.RunUntil(() => _wrapper.activeInHierarchy, 300));
            EngineHost.Tap(_wrapper);
        }
        EngineHost.RunFrames(2);
        // Two frames let the third tap take effect before the current phrase is recorded as the
        // expected resume point.
        string _phrase = Book.FlowPlayer.GetCurrentObjectId();

        // "домой": книга закрыта, прогресс сохранён, книга первая в "недавних"
        EngineHost.Tap(_ui.RootTF.Find("TopAndCharacter").Find("Root").Find("TopBlock").Find("HomeButton").gameObject);
        EngineHost.RunFrames(2);
        Assert.False(Book.IsOpeningRightNow);
        Assert.True(Menu.MainScreen.activeSelf);
        // The stored LastDialogPhrase snapshot has to match the phrase on screen when the player
        // left.
        Assert.Equal(_phrase, GC.DataC.GetBookData("Sample").GetSnapshot(ESnapshotType.LastDialogPhrase).EntryObjectID);
        // Row 0 is "recent", and its first card must now open Sample.
        EngineHost.Tap(Cards(0)[0]);
        Assert.Equal(LocalizController.instance.GetBookName("Sample"), PreBookName);
        PreBook.Close();

        // новый запуск игры: книга продолжается с последней фразы, ключ не тратится
        GameFixture.Boot(_folder);
        int _keys = GC.DataC.Keys;
        TapSample();
        // The read button label changes once a snapshot exists; the restart step below expects the
        // other label once progress is cleared.
        Assert.Equal("Продолжить", PreBook.RootGO.transform.Find("ReadButton").ChildTxt("Text").text);
        Read();
        // Resuming can take frames, so the test waits for the flow player to reach the saved
        // phrase rather than reading it at once.
        Assert.True(EngineHost.RunUntil(() => Book.FlowPlayer.GetCurrentObjectId() == _phrase, 300));
        Assert.Equal(_keys, (int)GC.DataC.Keys);

        // магазин, открытый из истории: после его закрытия - обратно в книгу, на ту же фразу
        Book.OpenShop(false);
        Assert.True(EngineHost.RunUntil(() => Menu.ShopUI.isOpened(), 300));
        Assert.False(Book.IsOpeningRightNow);
        Menu.CloseShopScreen();
        Assert.True(EngineHost.RunUntil(() => Book.IsOpeningRightNow, 300), "no way back into the story");
        Assert.Equal(_phrase, Book.FlowPlayer.GetCurrentObjectId());

        // номер главы другой книги (как его спрашивает меню) не подменяет сохранение открытой книги
        Assert.Equal(1, Book.GetActualChapterN("OldManor"));
        _wrapper = Book.GetBookUIC().RootTF.Find("TopAndCharacter").Find("Root").Find("ContinueHandlerWrapper").gameObject;
        // Two more taps move the story past the saved phrase, so the new snapshot can be told
        // apart from the old one.
        for (int i = 0; i < 2; i++)
        {
            Assert.True(EngineHost.RunUntil(() => _wrapper.activeInHierarchy, 300));
            EngineHost.Tap(_wrapper);
        }
        EngineHost.RunFrames(2);

        // "заново" в окне книги: прогресс книги стёрт, окно снова предлагает читать
        EngineHost.Tap(Book.GetBookUIC().RootTF.Find("TopAndCharacter").Find("Root").Find("TopBlock").Find("HomeButton").gameObject);
        EngineHost.RunFrames(2);
        Assert.Null(GC.DataC.GetBookData("OldManor").GetSnapshot(ESnapshotType.LastDialogPhrase));
        Assert.Equal(Book.FlowPlayer.GetCurrentObjectId(), GC.DataC.GetBookData("Sample").GetSnapshot(ESnapshotType.LastDialogPhrase).EntryObjectID);
        // The snapshot now follows the newer phrase, different from the one saved before the
        // relaunch.
        Assert.NotEqual(_phrase, Book.FlowPlayer.GetCurrentObjectId());
        TapSample();
        // Restart leaves the window open and removes Sample's snapshot, so the button falls back
        // to the label for a new read.
        PreBook.RestartHandler();
        Assert.True(PreBook.isOpened());
        Assert.Null(GC.DataC.GetBookData("Sample").GetSnapshot(ESnapshotType.LastDialogPhrase));
        Assert.Equal("Читать", PreBook.RootGO.transform.Find("ReadButton").ChildTxt("Text").text);
        GameFixture.NoErrors();
    }
}
