/*
 * Fetches a time value from a URL on a coroutine started through GameController and reports it to
 * a success or an error callback. The routine polls the download each frame, gives up after ten
 * seconds, parses the JSON time field and turns it into a millisecond count.
 */
using System.Collections;
using UnityEngine;
using System;

[Serializable]
public class JSON_ServerTime
{
    public double time;
}

public class ServerTimeRequest
{
    public void StartAsync(string _url, Action<long> _handler, Action<string> _err_handler)
    {
        GameController.instance.StartCoroutine(RequestRoutine(_url, _handler, _err_handler));
    }
    
    private IEnumerator RequestRoutine(string _url, Action<long> _handler, Action<string> _err_handler)
    {
        WWW www = new WWW(_url);
        
        float timer = 0.0f;
        float timeOut = 10.0f;
        bool failed = false;
        
        while (!www.isDone)
        {
            if (timer > timeOut)
            {
                failed = true;
                break;
            }
            
            timer += Time.deltaTime;
            yield return null;
        }
        
        if (failed || !string.IsNullOrEmpty(www.error))
        {
            // The error callback receives "timeout" or the request's error text here, and "parse
            // error" later when JSON parsing throws or yields nothing.
            _err_handler((failed == true) ? "timeout" : www.error);
            www.Dispose();
            
            yield break;
        }
        
        JSON_ServerTime time_data;
        
        try
        {
            time_data = JsonUtility.FromJson<JSON_ServerTime>(www.text);
        }
        catch{ time_data = null; }
        www.Dispose();
        
        if (time_data != null)
        {
            TimeSpan timeSpan = new DateTime(1970, 1, 1) - new DateTime(1900, 1, 1);
            
            // Time is read as seconds from 1970, converted to milliseconds and moved to a 1900
            // base; for example, 1.5 gives 1500 plus the span from 1900 to 1970.
            long server_ticks = (long)(time_data.time * 1000f) + (long)timeSpan.TotalMilliseconds;
            
            _handler(server_ticks);
        }
        else
            _err_handler("parse error");
    }
}
