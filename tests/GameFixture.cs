using System.Net;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the game as the README's start command does: the server stand-in in-process, the proxy setting pointing at it,
// a data folder of the test's own, then the scene (one GameObject with GameController) and frames.
public static class GameFixture
{
    static WebApplication server;
    static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "program-tests");

    /// <summary>
    /// Runs once per test process: data left by an earlier run is wiped before any folder is made.
    /// </summary>
    static GameFixture()
    {
        if (Directory.Exists(DataRoot))
        {
            Directory.Delete(DataRoot, true);
        }
    }

    public static string ServerUp()
    {
        if (server == null)
        {
            // Port 0 lets the system pick a free port, and the real address is read from Urls. The
            // server is started once and reused.
            server = BookServerApp.Start("http://127.0.0.1:0");
        }
        string _address = server.Urls.First();
        HttpClient.DefaultProxy = new WebProxy(_address);
        return _address;
    }

    // A second server stand-in on a copy of the content that _edit changes; the proxy setting points at it until ServerUp().
    public static WebApplication ServerWith(Action<string> _edit)
    {
        string _source = Path.Combine(AppContext.BaseDirectory, "content");
        // A copy inside a new data folder, so _edit never changes the shared content.
        string _content = Path.Combine(NewDataFolder(), "content");
        foreach (string _file in Directory.GetFiles(_source, "*", SearchOption.AllDirectories))
        {
            string _to = Path.Combine(_content, Path.GetRelativePath(_source, _file));
            Directory.CreateDirectory(Path.GetDirectoryName(_to));
            File.Copy(_file, _to);
        }
        _edit(_content);
        WebApplication _server = BookServerApp.Start("http://127.0.0.1:0", _content);
        HttpClient.DefaultProxy = new WebProxy(_server.Urls.First());
        return _server;
    }

    public static void Stop(WebApplication _server)
    {
        _server.StopAsync().Wait();
    }

    // Nothing listens on the discard port: every request fails as with no connection.
    public static void ServerDown()
    {
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9");
    }

    public static string NewDataFolder()
    {
        string _dir = Path.Combine(DataRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_dir);
        return _dir;
    }

    // Loads the scene on the given data folder (a new one when null) and runs no frame yet.
    public static void Start(string _data_folder = null)
    {
        // Passing a folder used before keeps the save from that start; null gives a new player.
        Environment.SetEnvironmentVariable("PROGRAM_DATA_DIR", _data_folder ?? NewDataFolder());
        EngineHost.Reset();
        DevToDev.Analytics.Recorded.Clear();
        EngineHost.LoadScene(() => new GameObject("GameController").AddComponent<GameController>());
    }

    // Starts the game on the server stand-in and runs frames until the boot loading screen is closed.
    public static GameController Boot(string _data_folder = null)
    {
        ServerUp();
        Start(_data_folder);
        Assert.True(EngineHost.RunUntil(() => !GameController.instance.MenuUI.GameLoadingUI.isOpened(), 900), "the game did not boot");
        NoErrors();
        return GameController.instance;
    }

    // "Читать" в окне книги Sample (спонсорский экран, скачивание) до окна ввода имени; _while_loading - пока идёт загрузка
    public static UIBookInfo OpenSampleToIntro(Action _while_loading = null)
    {
        GameController _gc = GameController.instance;
        _gc.MenuUI.PreBookUI.Open("Sample", false);
        _gc.MenuUI.PreBookUI.ContinueHandler(false);
        if (_while_loading != null)
        {
            // _while_loading runs only once the loading screen is up, so it acts while the
            // download is in progress.
            Assert.True(EngineHost.RunUntil(() => _gc.MenuUI.isLoadingScreenOpened(), 600));
            _while_loading();
        }
        // The book counts as opened only once the name input window shows.
        Assert.True(EngineHost.RunUntil(() => _gc.BookC.IsOpeningRightNow && _gc.BookC.GetBookUIC().RootTF.Find("TextAndChoices").Find("WindowsAndNotifications").Find("TypeYourName").gameObject.activeSelf, 3000), "the book did not open");
        return _gc.BookC.GetBookUIC();
    }

    // то же, затем вступление: имя по умолчанию, причёска, первый фрагмент главы
    public static void OpenSample(Action _while_loading = null)
    {
        UIBookInfo _ui = OpenSampleToIntro(_while_loading);
        _ui.AcceptNameHandler();
        _ui.AcceptChoosingLook();
        Assert.True(EngineHost.RunUntil(() => GameController.instance.BookC.DFCountFromChapterStart > 0, 300));
    }

    public static void NoErrors()
    {
        // On failure the message lists every logged error, one per line.
        Assert.True(EngineHost.Errors.Count == 0, string.Join("\n", EngineHost.Errors));
    }
}
