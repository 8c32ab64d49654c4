/*
 * These tests boot the game against GameFixture's book server. They check the main menu built from
 * the catalogue, the network error window and its retry, a save carried over from one boot to the
 * next in one data folder, what a card tap opens, and the server clock offset that timers use.
 * Rows and Cards gather the menu rows and book cards by walking the children of a known parent and
 * keeping those with the right component. Tests that change the served content or the server clock
 * put them back in finally.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Boot: the start, the catalogue unreachable, a card tap, the save across starts, the server time
public class BootTests
{
    // the genre rows as FillGenresList built them (the hidden pattern left out)
    static List<UICategoryPattern> Rows(GameController _gc)
    {
        var _rows = new List<UICategoryPattern>();
        Transform _parent = _gc.MenuUI.GenreBlockRecent.parent;
        // Children are read in order, so index 0 is the first child row; only the first
        // UICategoryPattern of each child is taken.
        for (int i = 0; i < _parent.childCount; i++)
        {
            GameObject _go = _parent.GetChild(i).gameObject;
            if (_go != null && _go.activeSelf && _go.GetComponents<UICategoryPattern>().Length > 0)
                _rows.Add(_go.GetComponents<UICategoryPattern>()[0]);
        }
        return _rows;
    }

    static List<PressBookAnim> Cards(UICategoryPattern _row)
    {
        var _cards = new List<PressBookAnim>();
        Transform _parent = _row.BookPatternRTF.parent;
        // Unlike Rows, this keeps inactive children, so a placeholder card whose cover is hidden
        // still counts.
        for (int i = 0; i < _parent.childCount; i++)
        {
            GameObject _go = _parent.GetChild(i).gameObject;
            if (_go != null && _go.GetComponents<PressBookAnim>().Length > 0)
                _cards.Add(_go.GetComponents<PressBookAnim>()[0]);
        }
        return _cards;
    }

    // scene objects start active here: a window counts as opened once its text is set
    static string GenderText(GameController _gc) => _gc.MenuUI.AskGenderWindow.ChildTxt("Text").text;

    /// <summary>
    /// activeInHierarchy means a block counts as shown only when it and all of its parents are
    /// active.
    /// </summary>
    static bool Active(Component _c) => _c.gameObject.activeInHierarchy;

    [Fact]
    public void BootFillsTheMainScreen()
    {
        GameController _gc = GameFixture.Boot();
        MenuUIController _ui = _gc.MenuUI;

        List<UICategoryPattern> _rows = Rows(_gc);
        // There are three rows in this order, and the recent row is empty for a new player.
        Assert.Equal(new[] { "Недавние", "Романтика", "Детективы" }, _rows.ConvertAll(_r => _r.TitleLabel.text));
        Assert.Empty(Cards(_rows[0]));

        List<PressBookAnim> _romance = Cards(_rows[1]);
        Assert.Equal(3, _romance.Count);
        PressBookAnim _sample = _romance[0], _weekly = _romance[1], _soon = _romance[2];
        Assert.Equal("cover", _sample.CoverImg.sprite.name);
        Assert.True(Active(_sample.NewBlockTF));
        Assert.Equal("НОВИНКА", _sample.NewLabel.text);
        // "0/2" means no chapter read out of two.
        Assert.Equal("0/2", _sample.ProgressLabel.text);
        Assert.False(Active(_sample.LockRegularBlockTF));

        // the weekly book: its first chapter is open to VIP players only, the free player sees the lock and the time
        Assert.True(Active(_weekly.UpdatesWeeklyBlockTF));
        Assert.Equal("ЕЖЕНЕДЕЛЬНО", _weekly.UpdWeeklyLabel.text);
        Assert.True(Active(_weekly.LockRegularBlockTF));
        Assert.False(Active(_weekly.LockVIPBlockTF));
        // The lock text begins with a count and a day, hour or minute unit, as "2 ч.".
        Assert.Matches(@"^\d+ (д|ч|мин)\.", _weekly.LockRegularBlockTF.ChildTxt("Text").text);

        // The third romance card is a placeholder: its component is disabled and its cover hidden.
        Assert.False(_soon.enabled);
        Assert.False(Active(_soon.CoverImg));
        Assert.Equal(2, Cards(_rows[2]).Count);

        // a new player: 3 keys, 10 diamonds, a free account, asked for the gender
        Assert.Equal("3", _ui.CurrenciesValue[0].text);
        Assert.Equal("10", _ui.CurrenciesValue[1].text);
        Assert.Equal("free", _ui.TopBlockGO.transform.Find("Root").Find("AccountTypeButton").gameObject.GetComponent<Image>().sprite.name);
        Assert.StartsWith("Привет!", GenderText(_gc));
        // A new player gets two A/B test entries saved.
        Assert.Equal(2, new SaveLoadSystem().Data.ABTestsData.Count);
        // Loading is left at a fill of 0.95, shown as 95%.
        Assert.Equal(0.95f, _ui.GameLoadingUI.FillLineImg.fillAmount);
        Assert.Equal("Загрузка... 95%", _ui.GameLoadingUI.ProgressLabel.text);

        // the catalogue fetched again: the rows are built anew
        _gc.UpdateJSONInfo();
        // Fetching the catalogue again replaces the rows: the old reference to row 1 becomes equal
        // to null, and the new row 1 again has three cards.
        Assert.True(EngineHost.RunUntil(() => _rows[1] == null, 300));
        Assert.Equal(3, Cards(Rows(_gc)[1]).Count);

        // a new player while the server lists no settings for one of the game's A/B tests: left out of that test
        WebApplication _server = GameFixture.ServerWith(_content =>
        {
            string _stories = Path.Combine(_content, "release", "stories.json");
            JObject _catalogue = JObject.Parse(File.ReadAllText(_stories));
            // NotifWindowLocation is removed from stories.json, so a new player gets that test
            // saved with the state Disabled.
            _catalogue["ABTests"].First(_t => (string)_t["ID"] == "NotifWindowLocation").Remove();
            File.WriteAllText(_stories, _catalogue.ToString());
        });
        try
        {
            GameFixture.Start();
            Assert.True(EngineHost.RunUntil(() => !GameController.instance.MenuUI.GameLoadingUI.isOpened(), 900), "the game did not boot");
            GameFixture.NoErrors();
            Assert.Equal(ABTestsState.Disabled, new SaveLoadSystem().Data.ABTestsData.Find(_t => _t.ID == ABTestsIDE.NotifWindowLocation).State);
        }
        finally
        {
            GameFixture.Stop(_server);
            GameFixture.ServerUp();
        }
    }

    [Fact]
    public void ServerDownThenRetry()
    {
        // The server is down before Start, so the catalogue fetch fails; the error window shows
        // with a retry button while the loading screen stays open.
        GameFixture.ServerDown();
        GameFixture.Start();
        MenuUIController _ui = GameController.instance.MenuUI;
        GameObject _window = _ui.NetworkErrorWindow.gameObject;
        Text _text = _ui.NetworkErrorWindow.ChildTxt("Text");

        Text _title = _ui.NetworkErrorWindow.Find("Title").gameObject.GetComponent<Text>();
        Assert.True(EngineHost.RunUntil(() => _title.text == "Нет соединения", 300));
        Assert.True(_window.activeSelf);
        Assert.Equal("Повторить", _ui.NetworkErrorWindow.Find("Button").ChildTxt("Text").text);
        Assert.True(_ui.GameLoadingUI.isOpened());

        // still no server: the window stays with its text
        _ui.TryInternetAgainHandler();
        // Retrying first sets a checking message, so waiting for any other text catches the result
        // of this retry.
        Assert.True(EngineHost.RunUntil(() => _text.text != "Проверяем соединение...", 300));
        Assert.True(_window.activeSelf);
        Assert.StartsWith("Не удалось связаться", _text.text);

        // the catalogue is there but a preview bundle is not: the window stays too
        WebApplication _broken = GameFixture.ServerWith(_content => Directory.Delete(Path.Combine(_content, "android", "release", "oldmanor_preview_v1"), true));
        // The text is cleared so that the wait below sees the message from this retry and not the
        // one left from the last.
        _text.text = string.Empty;
        _ui.TryInternetAgainHandler();
        Assert.True(EngineHost.RunUntil(() => _text.text.StartsWith("Не удалось связаться"), 300));
        Assert.True(_window.activeSelf && _ui.GameLoadingUI.isOpened());
        GameFixture.Stop(_broken);

        // With the standard server back, a retry finishes loading, closes the window and builds
        // the three rows.
        GameFixture.ServerUp();
        _ui.TryInternetAgainHandler();
        Assert.True(EngineHost.RunUntil(() => !_ui.GameLoadingUI.isOpened(), 600));
        Assert.False(_window.activeSelf);
        Assert.Equal(3, Rows(GameController.instance).Count);
        GameFixture.NoErrors();
    }

    [Fact]
    public void SaveIsKeptAcrossStarts()
    {
        // Both boots share one new data folder, so the second boot reads what the first one saved.
        string _folder = GameFixture.NewDataFolder();
        GameController _gc = GameFixture.Boot(_folder);
        SaveLoadSystem _save = _gc.DataC;
        _gc.AskGenderAnswerHandler(false);
        // For a new player this gives diamonds 10 + 5 = 15 and keys 3 + 2 = 5, as the asserts
        // below expect.
        _save.ChangeCurrencies(5, 2, true);
        _save.UpdateSettings(new SettingsData { SoundIsEnable = false, MusicIsEnable = true });
        _save.AddThisBookToRecent("Sample");
        _save.AddThisBookToRecent("OldManor");
        // Adding Sample again adds no second entry: the list afterwards is Sample, then OldManor.
        _save.AddThisBookToRecent("Sample");
        BookLoadData _book = _save.GetBookData("Sample");
        // A snapshot with chapter index 2 is what makes GetCurrentChapterInBook return 2 after the
        // reboot.
        _book.SetSnapshot(ESnapshotType.LastDialogPhrase, new StorySnapshot { Type = ESnapshotType.LastDialogPhrase, CurrentChapterIndex = 2, GlobalVariables = new Dictionary<string, int> { { "Currency.Keys", 4 } } });
        _book.Finished = true;
        _save.SetBookData("Sample", _book);
        _save.SetBookData("OldManor", _save.GetBookData("OldManor"));
        // OldManor is saved and then removed, so after the reboot its current chapter reads 0.
        _save.RemoveBookData("OldManor");

        _gc = GameFixture.Boot(_folder);
        _save = _gc.DataC;
        Assert.Equal(5, (int)_save.Keys);
        Assert.Equal(15, (int)_save.Diamonds);
        Assert.Equal("5", _gc.MenuUI.CurrenciesValue[0].text);
        Assert.False(_save.Data.Settings.SoundIsEnable);
        Assert.True(_save.IsBookFinished("Sample"));
        Assert.Equal(2, _save.GetCurrentChapterInBook("Sample"));
        Assert.Equal(4, _save.GetBookData("Sample").GetSnapshot(ESnapshotType.LastDialogPhrase).GlobalVariables["Currency.Keys"]);
        Assert.Equal(0, _save.GetCurrentChapterInBook("OldManor"));
        Assert.Equal(new[] { "Sample", "OldManor" }, _save.GetRecentBooks().Books);
        // Once the gender is answered, the second boot leaves the question text unset.
        Assert.Equal("", GenderText(_gc));

        // the recent row comes first, newest first; the finished book shows its mark and progress
        List<PressBookAnim> _recent = Cards(Rows(_gc)[0]);
        Assert.Equal(2, _recent.Count);
        // The first recent card is Sample, marked finished, with 2 of 2 chapters.
        Assert.True(Active(_recent[0].FinishMarkBlockTF));
        Assert.Equal("2/2", _recent[0].ProgressLabel.text);
        Assert.False(Active(_recent[1].FinishMarkBlockTF));
    }

    [Fact]
    public void CardTapOpensThePreBookWindowOrAsksForAnUpdate()
    {
        GameController _gc = GameFixture.Boot();
        MenuUIController _ui = _gc.MenuUI;
        List<UICategoryPattern> _rows = Rows(_gc);

        // The Sample card opens the pre-book window.
        EngineHost.Tap(Cards(_rows[1])[0].gameObject);
        Assert.True(_ui.PreBookUI.isOpened());
        _ui.PreBookUI.Close();

        // The second detective card opens an information window asking for a game update instead
        // of the pre-book window.
        EngineHost.Tap(Cards(_rows[2])[1].gameObject);
        Assert.False(_ui.PreBookUI.isOpened());
        Assert.True(_ui.InformationWindowRoot.gameObject.activeSelf);
        Assert.Contains("обновите игру", _ui.InformationWindowRoot.ChildTxt("Text").text);

        // the placeholder card does nothing
        _ui.CloseInformationWindowByBigButton();
        EngineHost.Tap(Cards(_rows[1])[2].gameObject);
        Assert.False(_ui.PreBookUI.isOpened() || _ui.InformationWindowRoot.gameObject.activeSelf);
        GameFixture.NoErrors();
    }

    [Fact]
    public void ServerTimeDiff()
    {
        System.DateTime _ahead = System.DateTime.UtcNow.AddHours(2);
        // The server clock is set two hours ahead; finally resets it so that other tests use the
        // real time.
        BookServerApp.Clock = () => _ahead;
        try
        {
            TimersController _timers = GameFixture.Boot().Timers;
            long _final = -2;
            // This asks for the time 600 s from now by the server clock; -2 means no answer has
            // come yet.
            _timers.GetFinalTime(600, _t => _final = _t);
            Assert.True(EngineHost.RunUntil(() => _final != -2, 300));
            // the server clock is two hours ahead
            Assert.InRange((_final - System.DateTime.UtcNow.Ticks) / System.TimeSpan.TicksPerSecond, 7200 + 600 - 150, 7200 + 600 + 150);
            // Measured against the local clock, 595 to 600 s are left, so the two-hour offset has
            // been taken out; a few seconds may pass during the test.
            Assert.InRange(_timers.GetLocalDiffInSeconds(_final), 595, 600);

            bool _ok = false;
            int _left = -1;
            // The callback reports whether the server answered and how many seconds are left; -1
            // means it has not run yet.
            _timers.GetRealDiffInSeconds(_final, (_success, _seconds) => { _ok = _success; _left = _seconds; });
            Assert.True(EngineHost.RunUntil(() => _left != -1, 300));
            Assert.True(_ok);
            Assert.InRange(_left, 595, 600);

            GameFixture.ServerDown();
            _timers.GetFinalTime(600, _t => _final = _t);
            // With the server down, the final time comes back as -1.
            Assert.True(EngineHost.RunUntil(() => _final == -1, 300));
        }
        finally
        {
            BookServerApp.Clock = () => System.DateTime.UtcNow;
        }
    }
}
