/*
 * Hands out WWWWorker components that all sit on one GameObject, created lazily up to a fixed
 * count and then reused in turn. Each worker keeps a queue of request coroutines and works through
 * it one request at a time, on a loop started when the component wakes. A request ends by calling
 * the caller's callback with the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Common
{
    /// <summary>
    /// At most a fixed number of workers, handed out in turn; each runs its requests one after another.
    /// </summary>
    public class WWWPool
    {
        private readonly GameObject _host = new GameObject("WWWPool");
        private readonly int _size;
        private readonly List<WWWWorker> _workers = new List<WWWWorker>();
        private int _next;

        public WWWPool(int size)
        {
            _size = size;
        }

        public WWWWorker Spawn()
        {
            if (_workers.Count < _size)
                _workers.Add(_host.AddComponent<WWWWorker>());
            // With size 2, calls return worker 0, worker 1, worker 0, worker 1, since workers are
            // added until the count reaches size.
            var worker = _workers[_next % _workers.Count];
            _next += 1;
            return worker;
        }

        public void Destroy()
        {
            // All workers live on this host, so destroying it removes every worker.
            UnityEngine.Object.Destroy(_host);
        }
    }

    public class WWWWorker : MonoBehaviour
    {
        private readonly Queue<IEnumerator> _requests = new Queue<IEnumerator>();

        private void Awake()
        {
            // Starting the loop here lets Communicate be called right after Spawn.
            StartCoroutine(Run());
        }

        /// <summary>
        /// GET when postData is null, else a POST of it; the callback gets success, error and the bytes.
        /// </summary>
        public void Communicate(string url, string postData, Action<bool, string, byte[]> callback)
        {
            _requests.Enqueue(Request(url, postData, callback));
        }

        private IEnumerator Run()
        {
            while (true)
            {
                // An empty queue waits one frame; yielding a dequeued request waits for it to
                // finish, which keeps requests in order.
                if (_requests.Count == 0)
                    yield return null;
                else
                    yield return _requests.Dequeue();
            }
        }

        private static IEnumerator Request(string url, string postData, Action<bool, string, byte[]> callback)
        {
            var www = postData == null ? UnityWebRequest.Get(url) : Utility.PostJson(url, postData);
            yield return www.Send();
            if (www.isError)
                callback(false, www.error, null);
            else
                callback(true, null, www.downloadHandler.data);
        }
    }
}
