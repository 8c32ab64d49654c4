/*
 * Downloads asset bundles one after another and keeps each loaded bundle under its name, so a
 * later request for the same name in this run reuses it. The public loaders ask ServerManager for
 * bundle names (preview covers; base resources and bin; chapters 1 to n). Where versions matter,
 * they first update the book's saved data, then share the DownloadBundles coroutine, which reports
 * progress and hands back bundles in name order. Init must run first, since every loader uses the
 * ServerManager it stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Скачивание бандлов книг; в сохранении книги помнит скачанные версии bin и глав
public class BundlesManager : MonoBehaviour
{
    private BundlesController BC;
    private ServerManager SM;
    private Dictionary<string, AssetBundle> LoadedBundles = new Dictionary<string, AssetBundle>();

    public void Init(BundlesController _bc, ServerManager _sm)
    {
        BC = _bc;
        SM = _sm;
    }

    public void LoadAllPreviewBundles(List<AvailableBookInfo> _books, Action<List<AvailableBookInfo>> _handler, Action<string> _err_handler)
    {
        // Names follow the order of _books, and DownloadBundles returns bundles in name order, so
        // _bundles[i] belongs to _books[i].
        List<string> _names = _books.ConvertAll(_b => SM.GetRelevantBundleName(_b.UID, BundleTypeE.Preview));
        StartCoroutine(DownloadBundles(_names, null, (List<AssetBundle> _bundles) =>
        {
            for (int i = 0; i < _books.Count; i++)
            {
                _books[i].PreviewInfo.Cover = _bundles[i].LoadAsset<Sprite>("cover");
                // Unload(false) keeps the cover sprite already loaded. Removing the name means a
                // later preview call fetches the bundle again.
                UnloadAssetBundle(_bundles[i]);
            }
            _handler(_books);
        }, _err_handler));
    }

    // [0] - BaseResources, [1] - Bin; при продолжении главы остаётся скачанная ранее версия bin
    public void LoadInitBundlesForBook(string _id, bool _continue_chapter, Action<AssetBundle[]> _handler, Action<float> _progress, Action<string> _err_handler)
    {
        BookLoadData _data      = GameController.instance.DataC.GetBookData(_id);
        string _server_bin      = SM.getBookInfoByID(_id).Versions.BinVersion;
        // A book never downloaded takes the server's bin version and gets its assets grid
        // recorded. Otherwise only a fresh start, not a continued chapter, moves the saved bin to
        // the server's.
        if (!_data.isBookWasDownloaded())
        {
            _data.InitFirstDownload(_server_bin);
            _data.SetAssetsGrid();
        }
        else if (!_continue_chapter)
        {
            _data.UpdateBinVersion(_server_bin);
        }
        GameController.instance.DataC.SetBookData(_id, _data);

        List<string> _names     = new List<string> { SM.GetRelevantBundleName(_id, BundleTypeE.BaseResources), SM.GetRelevantBundleName(_id, BundleTypeE.Bin, -1, _data.GetBinVersion()) };
        StartCoroutine(DownloadBundles(_names, _progress, _bundles => _handler(_bundles.ToArray()), _err_handler));
    }

    // бандлы глав 1.._chapter_n по порядку; прошлая глава остаётся в скачанной версии, если её ассеты не изменились
    public void LoadChapterBundles(string _id, int _chapter_n, bool _continue_chapter, Action<List<AssetBundle>> _handler, Action<float> _progress, Action<string> _err_handler)
    {
        BookLoadData _data      = GameController.instance.DataC.GetBookData(_id);
        List<AJGridAssetChapterJSON> _grid = BC.GetAssetsGridFile().Chapters;
        string _bin             = _data.GetBinVersion();
        List<string> _names     = new List<string>();
        for (int i = 1; i <= _chapter_n; i++)
        {
            string _version     = _data.GetChapterVersion(i);
            // An empty saved version is never kept. Example with bin "5", reading chapter 3:
            // chapter 2 saved as "3" keeps "3" if its grid entry is unchanged, but chapter 3 keeps
            // "3" only if it equals "5", so it switches to "5".
            bool _keep          = _version != string.Empty && (_version == _bin || (i < _chapter_n && _data.isChapterGridsEqual(i, _grid[i - 1])));
            if (!_keep)
            {
                _version        = _bin;
                // _grid is indexed from 0 while chapters count from 1, so the grid needs at least
                // _chapter_n entries.
                _data.UpdateChapterVersionWithGrid(i, _version, _grid[i - 1]);
            }
            _names.Add(SM.GetRelevantBundleName(_id, BundleTypeE.Chapter, i, _version));
        }
        // Saved before downloading, so new versions are stored even if the download fails.
        GameController.instance.DataC.SetBookData(_id, _data);
        StartCoroutine(DownloadBundles(_names, _progress, _handler, _err_handler));
    }

    public void UnloadAssetBundle(AssetBundle _bundle)
    {
        if (_bundle == null)
        {
            return;
        }
        // Loops over a copy because removing entries while enumerating the dictionary would throw;
        // every name mapped to this bundle is removed.
        foreach (KeyValuePair<string, AssetBundle> _pair in new List<KeyValuePair<string, AssetBundle>>(LoadedBundles))
        {
            if (_pair.Value == _bundle)
            {
                LoadedBundles.Remove(_pair.Key);
            }
        }
        _bundle.Unload(false);
    }

    private IEnumerator DownloadBundles(List<string> _names, Action<float> _progress, Action<List<AssetBundle>> _handler, Action<string> _err_handler)
    {
        List<AssetBundle> _bundles = new List<AssetBundle>();
        for (int i = 0; i < _names.Count; i++)
        {
            AssetBundle _bundle;
            if (!LoadedBundles.TryGetValue(_names[i], out _bundle))
            {
                using WWW _www = WWW.LoadFromCacheOrDownload(SM.GetBundleRootUrl() + _names[i], 1);
                while (!_www.isDone)
                {
                    if (_progress != null)
                    {
                        // Example: with 4 names, the second at 50% reports (1 + 0.5) / 4 = 0.375.
                        _progress((i + _www.progress) / _names.Count);
                    }
                    yield return null;
                }
                // A failed request or a response that is not a bundle ends the whole coroutine
                // without calling _handler. Bundles loaded before it stay in LoadedBundles.
                _bundle = string.IsNullOrEmpty(_www.error) ? _www.assetBundle : null;
                if (_bundle == null)
                {
                    _err_handler(_names[i] + ": " + (_www.error ?? "not a bundle"));
                    yield break;
                }
                LoadedBundles[_names[i]] = _bundle;
            }
            _bundles.Add(_bundle);
        }
        if (_progress != null)
        {
            _progress(1f);
        }
        _handler(_bundles);
    }
}
