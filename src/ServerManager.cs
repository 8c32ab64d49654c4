using System.Collections.Generic;
using UnityEngine;

public class ServerManager : MonoBehaviour
{	
	public const string SERVER_URL 								= "http://test.bookserver.example/";
	private List<ServerGenreData> GenreLines;
    private List<AvailableBookInfo> AvailableBooks;
    private BundlesManager BM;

    public ServerStoriesJSONData JSONData;
	
	public void Init(BundlesManager _bm)
	{
		BM 										= _bm;
	}
	
	// ------------------------------------------------------------------------------------
	// ------------------------------------------------------------------------------------

    public string GetBundleRootUrl()
	{
		string _dbg 							= "release/";
        if (GameController.instance.IsDBGModeActive())
        {
            _dbg                                = "debug/";
        }

        string s                                = string.Empty;

		#if UNITY_ANDROID
		s 										= "android/";
		#endif
		
		#if UNITY_IPHONE
		s 										= "iOS/";
		#endif
		
		return SERVER_URL + s + _dbg;
	}

    public string GetStoriesJSONRootUrl()
    {
        string _dbg                             = "release/";
        if (GameController.instance.IsDBGModeActive())
        {
            _dbg                                = "debug/";
        }
        return SERVER_URL + _dbg;
    }

    public string GetRelevantBundleName(string _id, BundleTypeE _type, int _n = -1, string _version = "")
	{
        string bundle_name 						= _id.ToLower() + "_" + _type.ToString().ToLower() + (_n != -1 ? _n.ToString() : string.Empty);
        BookVersionInfo book_version            = getBookInfoByID(_id).Versions;

        if (_version == string.Empty)
		{
			switch (_type)
            {
                case BundleTypeE.BaseResources:
                    _version = book_version.BaseResourcesVersion;
                    break;
                case BundleTypeE.Preview:
                    _version = book_version.PreviewVersion;
                    break;
                default:
                    _version = book_version.BinVersion;
                    break;
			}
		}		
		
		bundle_name 							+= "_v" + _version;

        if (_type == BundleTypeE.Bin || _type == BundleTypeE.Chapter)
        {
            bundle_name                         = "v" + _version + "/" + bundle_name;
        }

        return bundle_name;
	}

    private string GetURLForAB_AssetByChaptersFile(AvailableBookInfo _ad)
    {
        return SERVER_URL + _ad.UID.ToLower() + "/AssetsByChapters_" + _ad.Versions.BinVersion + ".json";
    }
	// ------------------------------------------------------------------------------------
    public AvailableBookInfo getBookInfoByID(string _uid)
    {
        return AvailableBooks.Find(_b => _b.UID == _uid);
    }

    public void GetIndexBooksData(GameLoadingScreenUI _loading_ui, System.Action<ServerGenreData[]> _handler, System.Action<string> _err_handler)
	{
		string current_timeToNoCache 			= string.Empty;
		current_timeToNoCache 					+= Random.Range(1000000, 8000000).ToString();
        current_timeToNoCache 					+= Random.Range(1000000, 8000000).ToString();
		string url 								= GetStoriesJSONRootUrl() + "stories.json?cr=" + current_timeToNoCache;
		
		ServerGetRequest transaction 			= new ServerGetRequest();
		transaction.StartAsync	(url,	(string _result) => {
            if (!string.IsNullOrEmpty(_result))
			{
				ServerStoriesJSONData _sd 						= JsonUtility.FromJson<ServerStoriesJSONData>(_result);
				JSONData 										= _sd;
				
                Debug.Log("got stories.json file" + _result);

                if (_loading_ui != null)
                {
                    _loading_ui.SetLoadingLevel(0.7f);
                }

				if (_sd != null)
				{
					AvailableBooks 								= new List<AvailableBookInfo>();
					for (int i = 0; i < _sd.Books.Length; i++) 
					{
						ServerBookData _book 					= _sd.Books[i];
								
						AvailableBookInfo _book_info 			= new AvailableBookInfo();
						
                        _book_info.Versions 		            = _book.Profiles.Public.Versions;
                        _book_info.UID 							= _book.UniqueID;
						_book_info.PreviewInfo                  = new BookPreviewInfo();
                        _book_info.UpdateWeeklyDay 				= _book.UpdatesWeekly[0];
                        _book_info.New                          = _book.New;
                        _book_info.IsReadyForThisClientVersion  = GameController.BuildNumber >= _book.MinClientVersion;
                        _book_info.DiamondsForUnlock            = _book.DiamondsForUnlock;
                        _book_info.UnlockingForDiamonds         = _book.DiamondsForUnlock > 0;
                        _book_info.Profile 		                = new AvailableBookProfile(_book);
						AvailableBooks.Add(_book_info);
					}

					GenreLines 										= new List<ServerGenreData>(_sd.Genres);
                    GenreLines.Insert(0, GameController.instance.DataC.GetRecentBooks());
					
					BM.LoadAllPreviewBundles(AvailableBooks, (List<AvailableBookInfo> _books) => {
                        if (_loading_ui != null)
                        {
                            _loading_ui.SetLoadingLevel(0.95f);
                        }
						AvailableBooks 							= _books;		
						_handler(GenreLines.ToArray());
					}, _err_handler);				
				} else {					
					_err_handler("stories parse error");
				}				
			} else {
				_err_handler("stories parse error");
			}
		}, _err_handler);		
	}
	
	// ------------------------------------------------------------------------------------
	public void BeginItunesValidationProcess(string _receipt, string _bundleid, System.Action<ServerIAPValidationResult> _handler)
	{		
		string url 							= "http://www.bookserver.example/composer/itunes-validator.php";

		ServerPostRequest itunes_req		= new ServerPostRequest();
		
		ServerIAPValidationResult _result_data 	= new ServerIAPValidationResult();
		_result_data.result 				= 0;

		itunes_req.StartAsync(url, _receipt, (string _response) => {
            if (!string.IsNullOrEmpty(_response))
			{
                Debug.Log(_response);

				ServerIAPValidationResult _result 			= null;

                try
                {
                    _result                                 = JsonUtility.FromJson<ServerIAPValidationResult>(_response);
                }
                catch
                {
                    _result                                 = null;
                }

				if (_result != null) 
				{	
					if (_result.result == 1) 
					{	
						_result_data.result 				= 1;
						_result_data.bid 					= _result.bid;
						_result_data.product_id 			= _result.product_id;	
					} else {					
						_result_data.error 					= _result.error;
					}					
				} else {					
					_result_data.error 						= "invalid json: " + _response;
				}						
			} else {
				_result_data.error 							= "json string is empty";
			}
			
			_handler(_result_data);
		}, (string _error) => {			
			_result_data.result 							= 0;
			_result_data.error 								= _error;			
			_handler(_result_data);
		}, string.Empty);
	}
	
	// ------------------------------------------------------------------------------------
	public void BeginGPlayValidationProcess(string _receipt, string _item_id, System.Action<ServerIAPValidationResult> _handler)
	{
		string url 							= "http://www.bookserver.example/composer/gplay-validator.php";

		ServerPostRequest transaction		= new ServerPostRequest();
		
		ServerIAPValidationResult _result_data 	= new ServerIAPValidationResult();
		_result_data.result 				= 0;

		transaction.StartAsync(url, _receipt, (string _response) => {
            if (!string.IsNullOrEmpty(_response))
			{
                Debug.Log(_response);

				ServerIAPValidationResult _result 			= null;
                try
                {
                    _result                                 = JsonUtility.FromJson<ServerIAPValidationResult>(_response);
                }
                catch
                {
                    _result                                 = null;
                }

				if (_result != null) 
				{	
					if (_result.result == 1) 
					{	
						_result_data.result 				= 1;
					} else {					
						_result_data.error 					= _result.error;
					}					
				} else {					
					_result_data.error 						= "invalid json: " + _response;
				}						
			} else {
				_result_data.error 							= "json string is empty";
			}
			
			_handler(_result_data);
		}, (string _error) => {			
			_result_data.result 							= 0;
			_result_data.error 								= _error;			
			_handler(_result_data);
		}, _item_id);
	}
	
	// ------------------------------------------------------------------------------------
	
	public List<ServerGenreData> GetGenresList()
	{
		GenreLines[0] 					= GameController.instance.DataC.GetRecentBooks();
		return GenreLines;
	}
}
