/*
 * Loads a book's asset bundles, parses its JSON data out of them and answers lookups from the rest
 * of the game. LoadBook fetches the two book-level bundles through BundlesManager, then fills the
 * metadata, base data, per-chapter asset grid, shared strings and music. LoadChapter fetches every
 * chapter bundle, reads the current chapter's flow and strings, and builds a name-to-sprite map of
 * character sprites. The getters that follow read this shared state, so LoadBook must finish
 * before LoadChapter, and both before any lookup. Location and character assets are loaded from
 * the earliest chapter bundle that lists them in the asset grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

public class BundlesController : MonoBehaviour
{
    //Static instance
    public static BundlesController instance = null;

    public BundlesManager BM;
    public ServerManager SM;
    /// <summary>
    /// Records whether the last LoadBook asked to continue a chapter, so LoadChapter can reload the
    /// book when a fresh chapter start follows.
    /// </summary>
    bool InitLoadWasContinuingChapter;

    AssetBundle CurrentBinBundle;
    AssetBundle CurrentBRBundle;
    AssetBundle CurrentChapterBundle;

    /// <summary>
    /// Chapter bundles in the order BundlesManager returned them; GetAssetBundleByChapterN reads
    /// chapter n from index n-1.
    /// </summary>
    List<AssetBundle> AllChaptersBundles;

    // жсоны
    AJLinkerOutputBase BaseJSONFile;
    AJLinkerOutputChapterFlow CurrentChapterFlow;

    AJLocalizInJSONFile SharedStrings;
    AJLocalizInJSONFile CurrentChapterStrings;

    Dictionary<string, AudioClip> BookMusic;
    Dictionary<string, Sprite> CurrentChapterCharacters;

    AJGridAssetJSON AssetsByChapterGrid;

    int CurrentChapterN;
    string CurrentBookUID;

    public AJLinkerMeta Meta;

    /// <summary>
    /// These two keep the asset most recently returned by GetLocationIdle and GetLocationImage.
    /// </summary>
    AudioClip PrevLocationIdle;
    Sprite PrevLocationImage;

    //SYSTEM
    /// <summary>
    /// Awake is called when the script instance is being loaded.
    /// </summary>
    void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            if (instance != this)
            {
                // The return skips Init, so a duplicate never re-initializes the shared managers.
                Destroy(gameObject);
                return;
            }
        }
        Init();
    }
    public void Init()
    {
        // Each manager is handed references to the others, ServerManager first.
        SM.Init(BM);
        BM.Init(this, SM);
    }
    public bool IsBookLoaded()
    {
        // True only after a chapter has been loaded; a finished LoadBook alone does not set it.
        return CurrentChapterBundle != null;
    }

    //Unload
    public void UnloadAllAssetBundles()
    {
        BM.UnloadAssetBundle(CurrentBinBundle);
        BM.UnloadAssetBundle(CurrentBRBundle);
        //CurrentChapterBundle wil be in AllChaptersBundles
        if (AllChaptersBundles != null)
        {
            for (int i = 0; i < AllChaptersBundles.Count; i++)
            {
                BM.UnloadAssetBundle(AllChaptersBundles[i]);
            }
        }
    }

    //Main Load
    public void LoadBook(string _id, bool _continue_chapter, Action<bool> _rhandler, Action<float> _lhandler, Action<string> _err_handler)
    {
        Debug.Log("LoadBook " + _id + " " + _continue_chapter);
        // Bundles are released only when switching to a different book; reloading the same book
        // keeps them.
        if (!string.IsNullOrEmpty(CurrentBookUID) && CurrentBookUID != _id)
        {
            UnloadAllAssetBundles();
        }
        CurrentBookUID = _id;
        InitLoadWasContinuingChapter = _continue_chapter;
        // The callback receives the BR bundle at index 0 and the bin bundle at index 1, and both
        // are stored before any JSON is read, because GetJSONFileString reads from
        // CurrentBinBundle.
        BM.LoadInitBundlesForBook(_id, _continue_chapter, (AssetBundle[] _bundles) => //bundle br & bin
        {
            Debug.Log("LoadBook finished");
            CurrentBRBundle = _bundles[0];
            CurrentBinBundle = _bundles[1];

            Meta = JsonConvert.DeserializeObject<AJLinkerMeta>(GetJSONFileString(true, "Bin/Meta.json"));
            BaseJSONFile = JsonConvert.DeserializeObject<AJLinkerOutputBase>(GetJSONFileString(true, "Bin/Base.json"));
            AssetsByChapterGrid = JsonConvert.DeserializeObject<AJGridAssetJSON>(GetJSONFileString(true, "Bin/AssetsByChapters.json"));

            // The shared strings file is picked by the current language, so a language change
            // takes effect only on the next LoadBook.
            SharedStrings = JsonConvert.DeserializeObject<AJLocalizInJSONFile>(GetJSONFileString(true, "Bin/SharedStrings/" + LocalizController.instance.GetCurrentLanguage() + ".json"));

            BookMusic = new Dictionary<string, AudioClip>();
            // Enum values 1 through 5 are used, each keyed by its lower-cased name and loaded from
            // the BR bundle under that same name; GetMusicClip needs the same lower-case key.
            for (int i = 1; i < 6; i++)
            {
                string musname = ((EMusicType)i).ToString().ToLower();
                BookMusic.Add(musname, CurrentBRBundle.LoadAsset<AudioClip>(musname));
            }

            _rhandler.Invoke(true);
        },
        (float _progress) => //loading progress
        {
            _lhandler.Invoke(_progress);
        },
        _err_handler); //error
    }
    public void LoadChapter(int _chapter_n, bool _continue_chapter, Action<bool> _rhandler, Action<float> _lhandler, Action<string> _err_handler)
    {
        Debug.Log("LoadChapter " + _chapter_n + " " + _continue_chapter);
        CurrentChapterN = _chapter_n;
        // The list is rebuilt on every chapter load, so chapter indices always match the latest
        // download.
        AllChaptersBundles = new List<AssetBundle>();

        Action _init_after_loading = () =>
        {
            CurrentChapterFlow = JsonConvert.DeserializeObject<AJLinkerOutputChapterFlow>(GetJSONFileString(false, "Chapter" + _chapter_n + "/Flow.json"));
            CurrentChapterStrings = JsonConvert.DeserializeObject<AJLocalizInJSONFile>(GetJSONFileString(false, "Chapter" + _chapter_n + "/Strings/" + LocalizController.instance.GetCurrentLanguage() + ".json"));

            CurrentChapterCharacters = new Dictionary<string, Sprite>();
            List<AJMetaCharacterData> possible_chs = GetPossibleCharactersOfThisChapter(_chapter_n);
            for (int i = 0; i < possible_chs.Count; i++)
            {
                // A sprite name already in the map keeps its first sprite; later atlases that
                // repeat the name are skipped.
                Sprite[] ch_atlasess = GetAllSpritesFromChAtlas(possible_chs[i]);
                for (int si = 0; si < ch_atlasess.Length; si++)
                {
                    if (!CurrentChapterCharacters.ContainsKey(ch_atlasess[si].name))
                    {
                        CurrentChapterCharacters.Add(ch_atlasess[si].name, ch_atlasess[si]);
                    }
                }
            }
            
        };

        Action _load_chapter = () =>
        {
            BM.LoadChapterBundles(CurrentBookUID, _chapter_n, _continue_chapter, (List<AssetBundle> _bundles) =>
            {
                Debug.Log("LoadChapter finished");
                for (int i = 0; i < _bundles.Count;i++)
                {
                    // The final bundle in the list is treated as the current chapter and is also
                    // kept in the full list.
                    if (i == _bundles.Count-1)
                    {
                        //last bundle
                        CurrentChapterBundle = _bundles[i];
                      }
                        AllChaptersBundles.Add(_bundles[i]);
                }
                // Runs only after CurrentChapterBundle is set, because the flow and strings files
                // are read from it.
                _init_after_loading.Invoke();

                _rhandler.Invoke(true);
            },
            (float _progress) => //loading progress
            {
                _lhandler.Invoke(_progress);
            },
            _err_handler); //error
            
        };

        // If the book was entered to continue a chapter but a chapter is now started fresh, the
        // book is reloaded with continuation off before the chapter bundles are fetched; progress
        // from that reload is not reported.
        if (!_continue_chapter && InitLoadWasContinuingChapter)
        {
            Debug.Log("При входе в книгу было продолжение главы, поэтому надо обновить bin-бандл");
            LoadBook(CurrentBookUID, false, (bool success) =>
             {
                 _load_chapter.Invoke();
             },
            (float _progress) =>
            {
            },
            _err_handler);
        }
        else
        {
            _load_chapter.Invoke();
        }
    }

    public bool IsCharacterSpriteExist(string _id)
    {
        return CurrentChapterCharacters.ContainsKey(_id);
    }
    /// <summary>
    /// Checks the base name plus the array entry first, then the base name plus the numeric id; for
    /// base "Hero_", id 2 and array[2] "Red" it tries "Hero_Red", then "Hero_2", and returns the
    /// matching suffix or an empty string.
    /// </summary>
    public string IsCharacterClothesExist(string _base, int _cloth_id, string[] _array)
    {
        if (CurrentChapterCharacters.ContainsKey(_base + _array[_cloth_id]))
        {
            return _array[_cloth_id];
        }
        if (CurrentChapterCharacters.ContainsKey(_base + _cloth_id.ToString()))
        {
            return _cloth_id.ToString();
        }
        return string.Empty;
    }

    public Sprite GetCharacterSprite(string _id)
    {
        return CurrentChapterCharacters[_id];
    }
    //GETTERS
    string GetJSONFileString(bool _bin_bindle, string _path)
    {
        // Builds "Assets/Bundles/<book uid>/<path>", reading from the bin bundle when the flag is
        // true and from the current chapter bundle otherwise.
        return (_bin_bindle ? CurrentBinBundle : CurrentChapterBundle).LoadAsset<TextAsset>("Assets/Bundles/" + CurrentBookUID + "/" + _path).text;
    }

    public List<AJMetaCharacterData> GetPossibleCharactersOfThisChapter(int _chapter_n)
    {
        List<AJMetaCharacterData> metachs = new List<AJMetaCharacterData>();
        // Covers grid entries 0 to n-1, which are chapters 1 through n, so characters from earlier
        // chapters are included; each AID is added once, and AIDs without metadata are logged and
        // skipped.
        for (int i = 0; i < _chapter_n; i++)
        {
            List<string> _chapter_chs = AssetsByChapterGrid.Chapters[i].CharactersIDs;
            for (int j = 0; j < _chapter_chs.Count; j++)
            {
                if (metachs.FindIndex(_c => _c.AID == _chapter_chs[j]) == -1)
                {
                    AJMetaCharacterData _ch_meta = GetCHMetaDataByAID(_chapter_chs[j]);
                    if (_ch_meta == null)
                    {
                        Debug.LogError("character with aid " + _chapter_chs[j] + " not found in meta ");
                        continue;
                    }
                    metachs.Add(_ch_meta);
                }
            }
        }
        return metachs;
    }
    public AJLinkerOutputBase GetBaseJSONFile()
    {
        return BaseJSONFile;
    }
    public AJGridAssetJSON GetAssetsGridFile()
    {        
        return AssetsByChapterGrid;
    }

    public AJLinkerOutputChapterFlow GetChapterFlowJSONFile()
    {
        return CurrentChapterFlow;
    }

    public string GetChapterEntryPoint(int _chapter_ind)
    {
        return Meta.ChaptersEntryPoints[_chapter_ind];
    }

    public void ShowNetworkErrorWindow()
    {
    }

    public string GetSharedStringsValue(string _id)
    {
        if (SharedStrings.Data.ContainsKey(_id))
        {
            return SharedStrings.Data[_id];
        }
        return null;
    }
    public string GetChapterStringsValue(string _id)
    {
        if (!CurrentChapterStrings.Data.ContainsKey(_id))
        {
            if (_id.Contains("StageDirections"))
            {
                return string.Empty;
            }
            else
            {
                return string.Empty;
            }
        }
        else
        {
            return CurrentChapterStrings.Data[_id];
        }
    }
    public string GetChAtlasNameByAID(string _aid)
    {
        return Meta.Characters.Find(_ch => _aid == _ch.AID).BaseNameInAtlas;
    }

    public string GetChNameByAID(string _aid)
    {
        return Meta.Characters.Find(_ch => _aid == _ch.AID).DisplayName;
    }
    public AJMetaCharacterData GetCHMetaDataByAID(string _aid)
    {
        return Meta.Characters.Find(_l => _l.AID == _aid);
    }

    public AJMetaLocationData GetLocationMetaDataByID(int _id)
    {
        return Meta.Locations.Find(_l => _l.ID == _id);
    }
    public AJMetaLocationData GetLocationMetaDataByAID(string _aid)
    {
        return Meta.Locations.Find(_l => _l.AID == _aid);
    }
    public AudioClip GetMusicClip(string _music_name)
    {
        return BookMusic[_music_name];
    }


    /// <summary>
    /// Gathers every location that shares this location's idle sound name and loads the clip from
    /// the earliest chapter that lists any of them; for example, if they appear in chapters 4 and
    /// 2, chapter 2's bundle is used. Returns null when none of them are in the grid.
    /// </summary>
    public AudioClip GetLocationIdle(string _laid)
    {
        AJMetaLocationData _ldata = GetLocationMetaDataByAID(_laid);
        List<AJMetaLocationData> _same_s_locs = Meta.Locations.FindAll(_loc => _loc.SoundIdleName == _ldata.SoundIdleName);
        int _min_chapter_n = -1;
        for (int i = 0; i < _same_s_locs.Count; i++)
        {
            int _ch_n = GetChapterNByAssetAID(_same_s_locs[i].AID);
            if (_ch_n == -1)
            {
                continue;
            }
            if (_min_chapter_n == -1 || _min_chapter_n > _ch_n)
            {
                _min_chapter_n = _ch_n;
            }
        }
        if (_min_chapter_n == -1)
        {
            return null;
        }
        AssetBundle ab = GetAssetBundleByChapterN(_min_chapter_n);
        PrevLocationIdle = ab.LoadAsset<AudioClip>(_ldata.SoundIdleName);
        return PrevLocationIdle;
    }
    public Sprite GetLocationImage(string _laid)
    {
        AJMetaLocationData data = GetLocationMetaDataByAID(_laid);
        // The chapter is looked up by this location's own AID only, unlike GetLocationIdle, which
        // also checks other locations.
        int _ch_n = GetChapterNByAssetAID(_laid);
        if (_ch_n == -1)
        {
            return null;
        }
        AssetBundle ab = GetAssetBundleByChapterN(_ch_n);
        PrevLocationImage = ab.LoadAsset<Sprite>(data.SpriteName);
        return PrevLocationImage;
    }

    public AssetBundle GetUIBundle()
    {
        return CurrentBRBundle;
    }
    public bool IsUIStandartized()
    {
        return Meta.StandartizedUI || Meta.UniqueID == "Shism_1";
    }

    public GameObject GetUIPrefab()
    {
        Debug.Log("UI_" + Meta.UniqueID);
        return CurrentBRBundle.LoadAsset<GameObject>("UI_" + Meta.UniqueID);
    }



    /// <summary>
    /// Picks the earliest chapter that lists any character sharing this atlas file, then loads
    /// every sprite sub-asset of the atlas from that chapter's bundle.
    /// </summary>
    public Sprite[] GetAllSpritesFromChAtlas(AJMetaCharacterData _ch_data)
    {
        List<AJMetaCharacterData> _same_atlas_chs = Meta.Characters.FindAll(_ch => _ch.AtlasFileName == _ch_data.AtlasFileName);
        int _min_chapter_n = -1;
        for (int i = 0; i < _same_atlas_chs.Count; i++)
        {
            int _ch_n = GetChapterNByAssetAID(_same_atlas_chs[i].AID);
            if (_ch_n == -1)
            {
                continue;
            }
            if (_min_chapter_n == -1 || _min_chapter_n > _ch_n)
            {
                _min_chapter_n = _ch_n;
            }
        }
        AssetBundle ab = GetAssetBundleByChapterN(_min_chapter_n);
        Sprite[] spritess = ab.LoadAssetWithSubAssets<Sprite>(_ch_data.AtlasFileName);
        return spritess;
    }
    public AssetBundle GetAssetBundleByChapterN(int _chapter_n)
    {
        // Chapter numbers start at 1; chapter 3 maps to AllChaptersBundles[2].
        return AllChaptersBundles[_chapter_n - 1];
    }

    public string GetIntroLocation()
    {
        // A non-positive value is overwritten in Meta with 16, which then selects Locations[15].
        if (Meta.IntroLocation <= 0)
        {
            Meta.IntroLocation = 16;
        }
        string id = Meta.Locations[Meta.IntroLocation - 1].AID;
        return id;
    }
    public int GetChapterNByAssetAID(string _laid)
    {
        for (int i = 0; i < AssetsByChapterGrid.Chapters.Count; i++)
        {
            AJGridAssetChapterJSON _ch_grid = AssetsByChapterGrid.Chapters[i];
            if (_ch_grid.CharactersIDs.Contains(_laid) || _ch_grid.LocationsIDs.Contains(_laid))
            {
                // Returns the 1-based number of the first chapter whose grid lists the AID among
                // its characters or locations, or -1 if no chapter does.
                return i + 1;
            }
        }
        return -1;
    }
    public List<string> GetBookCurrenciesVars()
    {
        // The first two currencies are always present, so when the UI order starts with "keys",
        // its first two entries are dropped; for example, ["keys","premium","gems"] gives
        // Currency.Keys, Currency.Premium, Currency.Gems.
        List<string> l = new List<string> { "Currency.Keys", "Currency.Premium" };
        List<string> cins = new List<string>(Meta.CurrenciesInOrderOfUI);
        if (cins[0] == "keys")
        {
            cins.RemoveRange(0, 2);
        }
        for (int i = 0; i < cins.Count; i++)
        {
            l.Add("Currency." + FirstLetterToUpper(cins[i]));
        }
        return l;
    }

    IEnumerator LoadAssetBundle(string _url, Action<AssetBundle> _callback)
    {
        while (!Caching.ready)
        {
            yield return null;
        }

        // Version 1 is passed for every URL, so a cached copy with that version is reused instead
        // of being downloaded again.
        WWW www = WWW.LoadFromCacheOrDownload(_url, 1);
        Debug.Log("start download " + _url);
        while (!www.isDone)
        {
            yield return null;
        }

        yield return www;
        AssetBundle bundle = www.assetBundle;
        _callback.Invoke(bundle);
        Debug.Log("finish download " + _url);
    }
    /// <summary>
    /// Null is returned as null; strings of length 0 or 1 are fully upper-cased; otherwise only the
    /// first character is raised, so "gems" becomes "Gems".
    /// </summary>
    public string FirstLetterToUpper(string str)
    {
        if (str == null)
            return null;

        if (str.Length > 1)
            return char.ToUpper(str[0]) + str.Substring(1);

        return str.ToUpper();
    }
}
