/*
 * These tests drive the game frame by frame through EngineHost against the Sample book on
 * GameFixture's server. Each test boots, opens the book and taps the continue wrapper until the
 * flow player reaches a given fragment id. They then check the UI tree found by object name, the
 * flow variables, currencies and saved snapshots. The two parsing tests build AInstruction and
 * ACondition directly and need no game. Tests that edit the server content stop that server in
 * finally and start the standard one, so later tests see unchanged content.
 */
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// Книга "Sample" с сервера-заглушки: разбор инструкций и условий, выборы, чтение глав, конец глав и книги, автоматический читатель
public class BookFlowTests
{
    /// <summary>
    /// Each accessor reads GameController.instance again on every use, so after a reboot the
    /// helpers follow the new controller and not an old one.
    /// </summary>
    static GameController GC => GameController.instance;
    static BookController Book => GameController.instance.BookC;
    static UIBookInfo UI => Book.GetBookUIC();
    static string Current => Book.FlowPlayer.GetCurrentObjectId();
    /// <summary>
    /// These paths follow the book UI hierarchy by object name: Windows holds the popups and
    /// notifications, Dialog the text and choice blocks.
    /// </summary>
    static Transform Windows => UI.RootTF.Find("TextAndChoices").Find("WindowsAndNotifications");
    static Transform Dialog => UI.RootTF.Find("TextAndChoices").Find("Root");
    static int Var(string _name) => Book.FlowPlayer.GetVariableValueByName(_name);

    [Fact]
    public void InstructionParsing()
    {
        // An instruction is a grouped name, one of =, += or -=, and an integer value.
        AInstruction _set = new AInstruction("Currency.Gold = 3");
        Assert.False(_set.BadParse);
        Assert.Equal(("Currency.Gold", DInstuctionAction.Equal, 3), (_set.Variable, _set.ActionType, _set.Value));

        // Spaces around the whole text are ignored and give the same triple as without them.
        AInstruction _inc = new AInstruction("  Currency.Premium += 5 ");
        Assert.Equal(("Currency.Premium", DInstuctionAction.Increment, 5), (_inc.Variable, _inc.ActionType, _inc.Value));

        AInstruction _dec = new AInstruction("Remember.Met -= 1");
        Assert.Equal(("Remember.Met", DInstuctionAction.Decrement, 1), (_dec.Variable, _dec.ActionType, _dec.Value));

        // A boolean right side becomes a number: true gives 1, and a negative value keeps its
        // sign, as -2.
        Assert.Equal(1, new AInstruction("Music.Fear = true").Value);
        Assert.Equal(-2, new AInstruction("Location.loc = -2").Value);

        // Each must fail: a name with no group dot, a comparison operator, a value that is not a
        // number, a bare word and the empty string; the text itself is the assert message, so a
        // failure names its case.
        foreach (string _bad in new[] { "Gold = 3", "Currency.Gold == 3", "Currency.Gold >= 3", "Currency.Gold = x", "Checkpoint", "" })
        {
            Assert.True(new AInstruction(_bad).BadParse, _bad);
        }
    }

    [Fact]
    public void ConditionParsing()
    {
        // Each of the six operators is written with no spaces beside it, as " Currency.Gold<=4 ",
        // and must give the same name and value 4 with its own compare type.
        var _ops = new (string, EChoiceEntryCompareType)[]
        {
            ("==", EChoiceEntryCompareType.Equal), ("!=", EChoiceEntryCompareType.NonEqual), ("<", EChoiceEntryCompareType.Less),
            ("<=", EChoiceEntryCompareType.LessOrEqual), (">", EChoiceEntryCompareType.More), (">=", EChoiceEntryCompareType.MoreOrEqual)
        };
        foreach (var (_op, _type) in _ops)
        {
            ACondition _c = new ACondition(" Currency.Gold" + _op + "4 ");
            Assert.False(_c.BadParse, _op);
            Assert.Equal(("Currency.Gold", _type, 4), (_c.Variable, _c.CompareType, _c.Value));
        }
        Assert.Equal(1, new ACondition("Remember.Met == true").Value);

        // Assignment operators, a name with no group, a value that is not a number and the
        // reversed "=>" must all fail.
        foreach (string _bad in new[] { "Currency.Gold = 4", "Currency.Gold += 4", "Gold >= 4", "Currency.Gold >= x", "Currency.Gold => 4", "" })
        {
            Assert.True(new ACondition(_bad).BadParse, _bad);
        }
    }

    // запуск игры, окно книги, "Читать" (ключ, спонсорский экран, скачивание), ввод имени (пустое - имя по умолчанию), причёска, первый фрагмент
    static void OpenSample(bool _reader = false)
    {
        // Boot gives a new game, and ReadSample opens the book in it.
        GameFixture.Boot();
        ReadSample(_reader);
    }

    /// <summary>
    /// _reader sets the automatic reader before the book opens; with the default false, only taps
    /// move the flow.
    /// </summary>
    static void ReadSample(bool _reader = false)
    {
        GC.Reader.SwitchedOn = _reader;
        GameFixture.OpenSample();
        GameFixture.NoErrors();
    }

    /// <summary>
    /// This is the object that a tap hits to move the dialogue on; a tap counts only while it is
    /// active in the hierarchy.
    /// </summary>
    static GameObject Wrapper => UI.RootTF.Find("TopAndCharacter").Find("Root").Find("ContinueHandlerWrapper").gameObject;

    static void TapWrapper()
    {
        // The wait is limited to 200, and a failure names the fragment the flow stopped on; the
        // two frames after the tap let it take effect.
        Assert.True(EngineHost.RunUntil(() => Wrapper.activeInHierarchy, 200), "nothing to tap at " + Current);
        EngineHost.Tap(Wrapper);
        EngineHost.RunFrames(2);
    }

    // тапы по ContinueHandlerWrapper (первый тап по печатающемуся тексту только дописывает его), пока поток не дойдёт до _id
    static void ReadTo(string _id)
    {
        // At most 40 taps are made. A fragment may take two taps, so this covers about 20
        // fragments; if _id is never reached, the loop ends and the Equal below shows the id that
        // was reached.
        for (int i = 0; i < 40 && Current != _id; i++)
        {
            TapWrapper();
        }
        Assert.Equal(_id, Current);
        // Two seconds let the typing and transitions finish before the caller reads the UI.
        EngineHost.RunSeconds(2f);
        GameFixture.NoErrors();
    }

    static DialogChoice OpenChoice()
    {
        // The loop stops as soon as a choice is current, so a choice that is already open costs no
        // tap; five taps cover a few fragments before it.
        for (int i = 0; i < 5 && Book.CurrentChoice == null; i++)
        {
            TapWrapper();
        }
        Assert.NotNull(Book.CurrentChoice);
        EngineHost.RunFrames(2);
        return Book.CurrentChoice;
    }

    /// <summary>
    /// The choice buttons are children named by their index, 0 for the first line.
    /// </summary>
    static Transform ChoiceLine(int _n) => Dialog.Find("MainHeroBlock").Find("ChoiceBlock").Find(_n.ToString());

    static void Choose(int _n)
    {
        EngineHost.Tap(ChoiceLine(_n).gameObject);
        EngineHost.RunFrames(2);
        GameFixture.NoErrors();
    }

    static void ReloadChoice()
    {
        // The tests call this after changing gold or diamonds and then expect CompareResult and
        // EnoughResources on the open choice to match the new values.
        Book.SyncCurrenciesValues();
        Book.ReloadChoiceIfItsActive();
        EngineHost.RunFrames(2);
    }

    static StorySnapshot Snapshot(ESnapshotType _type) => Book.GetBookLoadData().GetSnapshot(_type);

    // слои портрета: объекты, названные по спрайтам
    static string[] Layers(string _block)
    {
        // Child names are read in order, so the asserts check both which sprites make up the
        // portrait and in what order they are stacked.
        Transform _root = UI.RootTF.Find("TopAndCharacter").Find("Root").Find(_block).Find("5Agnle").Find("Character");
        return Enumerable.Range(0, _root.childCount).Select(i => _root.GetChild(i).name).ToArray();
    }

    [Fact]
    public void IntroAsksTheNameThenTheLook()
    {
        GameFixture.Boot();
        GameFixture.OpenSampleToIntro();

        // The name is accepted as it stands and saved in the book data; the look window then opens
        // with the hair title.
        UI.AcceptNameHandler();
        Assert.Equal("Алиса", Book.GetBookLoadData().PlayerName);
        Assert.True(Windows.Find("ChooseYourLook").gameObject.activeSelf);
        Assert.Equal(Localiz.G("InBookChooseHairTitle"), Windows.Find("ChooseYourLook").Find("TextBlock").ChildTxt("Text").text);

        // The third look, index 2, is picked; it is saved as PlayerHairChoice 2.
        UI.ChooseLookWithN(2);
        UI.AcceptChoosingLook();
        Assert.False(Windows.Find("ChooseYourLook").gameObject.activeSelf);
        // The hair choice is checked only after the chapter has shown at least one dialogue
        // fragment, and the first one is c1_f1.
        Assert.True(EngineHost.RunUntil(() => Book.DFCountFromChapterStart > 0, 300));
        Assert.Equal(2, Book.GetBookLoadData().PlayerHairChoice);
        Assert.Equal("c1_f1", Current);
        GameFixture.NoErrors();
    }

    [Fact]
    public void ReadingAChapter()
    {
        OpenSample();
        Assert.Equal("c1_f1", Current);

        // клавиши редактора E и R у игрока ничего не делают: ни окна конца главы, ни награды
        int _diamonds = GC.DataC.Diamonds;
        EngineHost.KeyUp(KeyCode.E);
        EngineHost.RunFrames(2);
        EngineHost.KeyUp(KeyCode.R);
        EngineHost.RunFrames(2);
        Assert.False(EndWindow.gameObject.activeSelf);
        Assert.Equal((_diamonds, 1), ((int)GC.DataC.Diamonds, Book.GetCurrentChapterN()));
        // Three seconds let the teller's text finish typing before it is compared as a whole.
        EngineHost.RunSeconds(3f);
        Assert.Equal("Однажды утром на тихой улице...", Dialog.Find("TellerBlock").ChildTxt("Text").text);
        // The snapshot of the last phrase keeps the location and music set by the fragment.
        Assert.Equal("Loc_Street", Snapshot(ESnapshotType.LastDialogPhrase).CurrentLocationAID);
        Assert.Equal(EMusicType.Adventure, Snapshot(ESnapshotType.LastDialogPhrase).CurrentMusic);

        ReadTo("c1_f2");
        Transform _main = Dialog.Find("MainHeroBlock");
        Assert.Equal("Алиса", _main.Find("CharacterNameBlock").ChildTxt("Name").text);
        Assert.Equal("Какой чудесный день! Меня зовут Алиса.", _main.Find("TextBlock").ChildTxt("Text").text);
        Assert.Equal(new[] { "Main_Base", "Main_Hair1", "Main_Emotions_Happy", "Main_0" }, Layers("MainHeroRolBlock"));
        // The tutorial event recorded last must carry step 1.
        Assert.Equal(1, DevToDev.Analytics.Recorded.Last(_c => _c.Name == "TutorialStep").Data["step"]);

        ReadTo("c1_f3");
        Assert.Equal("Анна", Dialog.Find("SecondRoleBlock").Find("CharacterNameBlock").ChildTxt("Name").text);
        Assert.Contains("Anna_Emotions_Angry", Layers("SecondRoleBlock"));

        ReadTo("c1_f4");
        // Reaching c1_f4 ran the instructions before it: gold set to 5, shown as a "+5" popup
        // clone in the top block, and Remember.MetAnna set to 1.
        Assert.Equal(5, Var("Currency.Gold"));
        Transform _top = UI.RootTF.Find("TopAndCharacter").Find("Root").Find("TopBlock");
        Assert.Contains(Enumerable.Range(0, _top.childCount).Select(_top.GetChild), _c => _c.name == "IncreaseResources(Clone)" && _c.ChildTxt("Value").text == "+5");
        Assert.Equal(1, Var("Remember.MetAnna"));
        Assert.True(UI.RootTF.Find("TopAndCharacter").Find("Root").Find("TopBlock").Find("WarningBlock").gameObject.activeSelf);

        OpenChoice();
        Choose(0);
        ReadTo("c1_f6");
        Assert.Equal("Loc_Cafe", Snapshot(ESnapshotType.LastDialogPhrase).CurrentLocationAID);

        // c1_f8 follows checkpoint c1_i4, whose snapshot holds gold at 5.
        ReadTo("c1_f8");
        Assert.Equal("c1_i4", Snapshot(ESnapshotType.LastCheckpoint).EntryObjectID);
        Assert.Equal(5, Snapshot(ESnapshotType.LastCheckpoint).GlobalVariables["Currency.Gold"]);

        ReadTo("c1_f9");
        OpenChoice();
        Choose(0);
        // By c1_f12 gold has gone from 5 to 0; the jump back at the end of this test depends on
        // that difference.
        ReadTo("c1_f12");
        Assert.Equal(0, Var("Currency.Gold"));

        ReadTo("c1_f13");
        Assert.Equal(EMusicType.Fear, Snapshot(ESnapshotType.LastDialogPhrase).CurrentMusic);
        OpenChoice();
        // Choice 1 here leads straight to c1_f15, with no tap between.
        Choose(1);
        Assert.Equal("c1_f15", Current);

        // прыжок назад к контрольной точке загружает её снимок
        ReadTo("c1_f8");
        Assert.Equal(5, Var("Currency.Gold"));
        Assert.Equal(Localiz.G("InBookNotifyCheckpointLoaded"), Windows.Find("Notification").ChildTxt("Text").text);
    }

    [Fact]
    public void Choices()
    {
        OpenSample();
        ReadTo("c1_f4");
        DialogChoice _simple = OpenChoice();
        Assert.Equal(EDialogChoiceType.Common, _simple.Type);
        Assert.Equal("Что же ей ответить?", _simple.MenuText);
        Assert.All(_simple.Entries, _e => Assert.Equal(EChoiceEntryType.Simple, _e.Type));
        Assert.Equal("Я не опоздала!", _simple.Entries[1].Text);
        // Index 1 leads to c1_f5, and the choice closes once it is taken.
        Choose(1);
        Assert.Equal("c1_f5", Current);
        Assert.Null(Book.CurrentChoice);

        ReadTo("c1_f9");
        DialogChoice _choice = OpenChoice();
        ChoiceEntryWithCondition _cond = Assert.IsType<ChoiceEntryWithCondition>(_choice.Entries[0]);
        // Entry 0 depends on gold with display value 5 and is met at this point; entry 1 costs 2
        // premium and can be paid with the diamonds of a new game.
        Assert.Equal((true, "gold", 5), (_cond.CompareResult, _cond.CompareCurrency, _cond.CompareDisplayValue));
        ChoiceEntryWithPrice _price = Assert.IsType<ChoiceEntryWithPrice>(_choice.Entries[1]);
        Assert.Equal((true, "premium", 2), (_price.EnoughResources, _price.PriceCurrency, _price.PriceValue));
        Assert.Equal(EChoiceEntryType.Simple, _choice.Entries[2].Type);

        // условие не выполнено: вариант заблокирован и не выбирается
        Book.FlowPlayer.ApplyInstruction(new AInstruction("Currency.Gold = 0"));
        ReloadChoice();
        Assert.False(((ChoiceEntryWithCondition)Book.CurrentChoice.Entries[0]).CompareResult);
        Assert.True(ChoiceLine(0).Find("LockIcon").gameObject.activeSelf);
        // A tap on the locked line leaves the flow on c1_f9 with the choice still open.
        Choose(0);
        Assert.Equal("c1_f9", Current);
        Assert.NotNull(Book.CurrentChoice);

        // алмазов не хватает: окно покупки, магазин-заглушка отказывает
        GC.DataC.SetCurrencies(1, GC.DataC.Keys);
        ReloadChoice();
        Assert.False(((ChoiceEntryWithPrice)Book.CurrentChoice.Entries[1]).EnoughResources);
        Choose(1);
        Assert.True(Windows.Find("BuyResWindow").gameObject.activeSelf);
        UI.AcceptBuyPremiumWindow();
        Assert.True(EngineHost.RunUntil(() => Windows.Find("SmallWindow").gameObject.activeSelf, 300));
        Assert.Equal("Покупка не удалась. Попробуйте позже.", Windows.Find("SmallWindow").ChildTxt("Text").text);
        // The failed purchase leaves the diamonds at 1.
        Assert.Equal(1, (int)GC.DataC.Diamonds);
        // Both windows are closed before the next tap on a choice line.
        UI.HideBuyPremiumWindow();
        UI.CloseinformationWindow();

        // хватает: цена списывается
        GC.DataC.SetCurrencies(10, GC.DataC.Keys);
        ReloadChoice();
        Choose(1);
        Assert.Equal("c1_f10", Current);
        Assert.Equal(8, (int)GC.DataC.Diamonds);
        Assert.Equal(2, GC.DataC.Data.ChapterAnalytics.SpentCurrencies["Currency.Premium"]);
        Assert.Equal(1, DevToDev.Analytics.Recorded.Last(_c => _c.Name == "PremiumChoice").Data["type"]);

        // выбор с таймером: через 10 секунд случайный вариант
        ReadTo("c1_f13");
        Assert.Equal(EDialogChoiceType.WithTimer, OpenChoice().Type);
        // Nothing is chosen after 9 seconds; by 10.5 the timer has picked one of the two outcomes,
        // c1_f14 or c1_f15.
        EngineHost.RunSeconds(9f);
        Assert.NotNull(Book.CurrentChoice);
        EngineHost.RunSeconds(1.5f);
        Assert.Null(Book.CurrentChoice);
        Assert.Contains(Current, new[] { "c1_f14", "c1_f15" });
        GameFixture.NoErrors();

        // книга, где gold - валюта кармы (последняя в списке, без своих кнопок выбора): выбор с условием на неё - обычная кнопка
        WebApplication _server = GameFixture.ServerWith(_content =>
        {
            // The callback edits Meta.json of version 1 of the book in the content to be served,
            // turning on StandartizedUI and making gold the karma currency.
            string _meta = Path.Combine(_content, "android", "release", "v1", "sample_bin_v1", "Assets", "Bundles", "Sample", "Bin", "Meta.json");
            JObject _json = JObject.Parse(File.ReadAllText(_meta));
            _json["StandartizedUI"] = true;
            _json["KarmaCurrency"] = "gold";
            File.WriteAllText(_meta, _json.ToString());
        });
        try
        {
            // Start boots against the edited server, and the wait of up to 900 lasts until the
            // loading screen closes.
            GameFixture.Start();
            Assert.True(EngineHost.RunUntil(() => !GC.MenuUI.GameLoadingUI.isOpened(), 900));
            ReadSample();
            ReadTo("c1_f4");
            OpenChoice();
            Choose(1);
            ReadTo("c1_f9");
            OpenChoice();
            // With gold as the karma currency, the first line at c1_f9 has no lock icon.
            Assert.False(ChoiceLine(0).Find("LockIcon").gameObject.activeSelf);
            GameFixture.NoErrors();
        }
        finally
        {
            // The finally block runs even when an assert fails, so the edited server never stays
            // up for later tests.
            GameFixture.Stop(_server);
            GameFixture.ServerUp();
        }
    }

    static Transform EndWindow => Windows.Find("EndChapterWindow");

    [Fact]
    public void ChapterEndAndBookEnd()
    {
        // Choices 0, 2 and 0 lead to c1_f16, the last fragment of chapter 1.
        OpenSample();
        ReadTo("c1_f4");
        OpenChoice();
        Choose(0);
        ReadTo("c1_f9");
        OpenChoice();
        Choose(2);
        ReadTo("c1_f13");
        OpenChoice();
        Choose(0);
        ReadTo("c1_f16");

        int _diamonds = GC.DataC.Diamonds, _keys = GC.DataC.Keys;
        // The tap past the last fragment ends the chapter: the window shows a continue button, one
        // diamond is added and the chapter counter moves to 2.
        TapWrapper();
        Assert.True(EndWindow.gameObject.activeSelf);
        Assert.True(EndWindow.Find("ContinueButtonRight").gameObject.activeSelf);
        Assert.Equal(_diamonds + 1, (int)GC.DataC.Diamonds);
        Assert.Equal(2, Book.GetCurrentChapterN());

        // без ключей - окно покупки ключа
        GC.DataC.SetCurrencies(GC.DataC.Diamonds, 0);
        EngineHost.Tap(EndWindow.Find("ContinueButtonRight").Find("Button").gameObject);
        Assert.True(EngineHost.RunUntil(() => Windows.Find("BuyResWindow").gameObject.activeSelf, 300), "no buy window without keys");
        UI.HideBuyPremiumWindow();
        // The keys are put back so the next tap can pay.
        GC.DataC.SetCurrencies(GC.DataC.Diamonds, _keys);

        // следующая глава: ключ, спонсорский экран, бандл второй главы
        EngineHost.Tap(EndWindow.Find("ContinueButtonRight").Find("Button").gameObject);
        // The wait allows up to 3000 for the key, the sponsor screen and the chapter 2 bundle; one
        // key is then spent.
        Assert.True(EngineHost.RunUntil(() => Current == "c2_f1", 3000), "chapter 2 did not start");
        Assert.Equal(_keys - 1, (int)GC.DataC.Keys);
        Assert.Equal("Loc_Forest", Snapshot(ESnapshotType.LastDialogPhrase).CurrentLocationAID);
        Assert.Equal(1, Var("Clothes.Main"));
        EngineHost.RunSeconds(2f);
        GameFixture.NoErrors();

        // "назад" ведёт к Restart: глава начинается заново
        ReadTo("c2_f3");
        DialogChoice _choice = OpenChoice();
        // At c2_f3, entry 0 costs 1 key, entry 1 checks several conditions that all hold, and
        // entry 2 is the way back that reloads the chapter.
        Assert.Equal(("keys", 1), (((ChoiceEntryWithPrice)_choice.Entries[0]).PriceCurrency, ((ChoiceEntryWithPrice)_choice.Entries[0]).PriceValue));
        Assert.True(Assert.IsType<ChoiceEntryWithMultiCondition>(_choice.Entries[1]).CompareResult);
        Choose(2);
        ReadTo("c2_f1");
        Assert.Equal(Localiz.G("InBookNotifyChapterReloaded"), Windows.Find("Notification").ChildTxt("Text").text);

        // ключом через калитку - и конец книги
        ReadTo("c2_f3");
        OpenChoice();
        Choose(0);
        // Entry 0 spends a second key, so the total is two fewer than before chapter 2.
        Assert.Equal(_keys - 2, (int)GC.DataC.Keys);
        ReadTo("c2_f6");
        // The book is not marked finished until the tap past c2_f6; after it, the end window has
        // no continue button.
        Assert.False(Book.GetBookLoadData().Finished);
        TapWrapper();
        Assert.True(EndWindow.gameObject.activeSelf);
        Assert.False(EndWindow.Find("ContinueButtonRight").gameObject.activeSelf);
        Assert.True(Book.GetBookLoadData().Finished);
        GameFixture.NoErrors();

        // сетка ассетов второй главы сохранена раньше первой
        BookLoadData _data = new BookLoadData("Sample");
        _data.InitFirstDownload("1");
        _data.SetAssetsGrid();
        AJGridAssetChapterJSON _grid = new AJGridAssetChapterJSON();
        _data.UpdateChapterVersionWithGrid(2, "1", _grid);
        Assert.Same(_grid, _data.GetAssetGrid().Chapters[1]);
        Assert.Equal("1", _data.GetChapterVersion(2));
    }

    // последняя открытая бесплатному игроку глава (каталог, где бесплатно открыта одна): вместо продолжения - VIP и таймер еженедельного выхода
    [Fact]
    public void LastOpenChapterOffersVipAndTheWeeklyTimer()
    {
        WebApplication _server = GameFixture.ServerWith(_content =>
        {
            // In the served catalogue, the public profile of Sample opens one chapter and gets
            // ReleaseDay 4.
            string _stories = Path.Combine(_content, "release", "stories.json");
            JObject _catalogue = JObject.Parse(File.ReadAllText(_stories));
            JToken _public = _catalogue["Books"].First(_b => (string)_b["UniqueID"] == "Sample")["Profiles"]["Public"];
            _public["OpenChapters"] = 1;
            _public["ReleaseDay"] = 4;
            File.WriteAllText(_stories, _catalogue.ToString());
        });
        try
        {
            GameFixture.Start();
            Assert.True(EngineHost.RunUntil(() => !GC.MenuUI.GameLoadingUI.isOpened(), 900));
            ReadSample();

            // The chapter is ended directly instead of being read through, and two frames let the
            // end window show.
            Book.EndCurrentChapter();
            EngineHost.RunFrames(2);
            Assert.True(EndWindow.gameObject.activeSelf);
            Assert.False(EndWindow.Find("ContinueButtonRight").gameObject.activeSelf);
            Assert.True(EndWindow.Find("BecomeVIPButtonRight").gameObject.activeSelf);
            // Only the start of the timer text is checked, since the time left depends on when the
            // test runs.
            Assert.StartsWith("Следующий эпизод откроется через ", EndWindow.Find("TimerBlock").ChildTxt("Text").text);

            UI.BecomeVIPButtonHandler();
            Assert.True(GC.MenuUI.VIPUI.isOpened());
            // The VIP window records that it was opened from the end-of-chapter window.
            Assert.Equal(EVIPWindowReferer.EndChapterWindow, GC.MenuUI.VIPUI.Referer);
            GameFixture.NoErrors();
        }
        finally
        {
            GameFixture.Stop(_server);
            GameFixture.ServerUp();
        }
    }

    [Fact]
    public void AIReaderReadsEveryBranch()
    {
        // Passing true turns the reader on before the book opens.
        OpenSample(true);
        Assert.True(GC.Reader.isActive());
        // The reader is given up to 3000 to walk the book, and it stops by switching itself off.
        Assert.True(EngineHost.RunUntil(() => !GC.Reader.isActive(), 3000), "the reader did not finish");
        GameFixture.NoErrors();

        // c1_f1 был показан игрой до начала чтения (после вступления)
        foreach (AJObj _obj in Book.FlowPlayer.ObjectsList.Values.Where(_o => _o.EType == AJType.DialogueFragment && _o.Properties.Id != "c1_f1"))
        {
            Assert.True(GC.Reader.HasDFBeenShown(_obj.Properties.Id), _obj.Properties.Id);
        }
        // After every branch has been read, the chapter is still 1, no end window is open and the
        // diamonds stay at the new game's 10.
        Assert.Equal(1, Book.GetCurrentChapterN());
        Assert.False(EndWindow.gameObject.activeSelf);
        Assert.Equal(10, (int)GC.DataC.Diamonds);

        // сохранение осталось на первой фразе
        Assert.Equal("c1_f1", new SaveLoadSystem().GetBookData("Sample").GetSnapshot(ESnapshotType.LastDialogPhrase).EntryObjectID);
    }
}
