/*
 * Runs GET and POST requests as coroutines on GameController's instance. Both go through
 * RequestRoutine, which waits up to a time limit and then calls one of the two handlers with the
 * text or an error.
 */
using System;
using System.Collections;
using UnityEngine;

public class ServerGetRequest
{
    public void StartAsync(string _url, Action<string> _handler, Action<string> _err_handler)
    {
        GameController.instance.StartCoroutine(RequestRoutine(new WWW(_url), _handler, _err_handler));
    }

    // как в ServerTimeRequest: ждём ответ не дольше 10 секунд
    public static IEnumerator RequestRoutine(WWW _www, Action<string> _handler, Action<string> _err_handler)
    {
        float _timer    = 0.0f;
        float _time_out = 10.0f;
        bool _failed    = false;

        while (!_www.isDone)
        {
            // The timer sums Time.deltaTime, so with timeScale 0 it never runs out. Past the
            // limit, the error handler gets "timeout" and the request is disposed unfinished.
            if (_timer > _time_out)
            {
                _failed = true;
                break;
            }
            _timer += Time.deltaTime;
            yield return null;
        }

        if (_failed || !string.IsNullOrEmpty(_www.error))
        {
            _err_handler(_failed ? "timeout" : _www.error);
            _www.Dispose();
            yield break;
        }

        _handler(_www.text);
        _www.Dispose();
    }
}

public class ServerPostRequest
{
    // _product_id пуст для iTunes, для Google Play - id покупки
    public void StartAsync(string _url, string _receipt, Action<string> _handler, Action<string> _err_handler, string _product_id)
    {
        WWWForm _form = new WWWForm();
        _form.AddField("receipt", _receipt);
        // A null or empty id leaves the field out entirely.
        if (!string.IsNullOrEmpty(_product_id))
        {
            _form.AddField("product_id", _product_id);
        }
        GameController.instance.StartCoroutine(ServerGetRequest.RequestRoutine(new WWW(_url, _form), _handler, _err_handler));
    }
}
