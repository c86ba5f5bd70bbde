// Stand-in for the BestHTTP plug-in: a small working replacement on HttpClient. A request runs in
// the background and its callback runs from HTTPManager.OnUpdate, which the player calls each frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BestHTTP.Cookies;

namespace BestHTTP
{
    public enum HTTPMethods
    {
        Get,
        Post,
    }

    public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

    public static class HTTPManager
    {
        /// <summary>
        /// Starts false here, so no cookie is sent or stored unless a caller turns it on, whereas
        /// BestHTTP enables cookies by default.
        /// </summary>
        public static bool IsCookiesEnabled;
        public static Func<string> RootCacheFolderProvider;

        internal static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false });
        internal static readonly System.Net.CookieContainer Jar = new System.Net.CookieContainer();
        internal static readonly ConcurrentQueue<Action> Finished = new ConcurrentQueue<Action>();
        internal static int Pending;

        /// <summary>
        /// True while a request is sent and its callback has not run.
        /// </summary>
        public static bool IsBusy
        {
            get { return Volatile.Read(ref Pending) > 0; }
        }

        /// <summary>
        /// Callbacks run only when this is called, on the caller's thread. The player calls it from
        /// Settle, while BestHTTP drives its own update each frame.
        /// </summary>
        public static void OnUpdate()
        {
            while (Finished.TryDequeue(out var callback))
            {
                Interlocked.Decrement(ref Pending);
                callback();
            }
        }
    }

    public class HTTPRequest
    {
        private readonly Uri _uri;
        private readonly HTTPMethods _method;
        private readonly OnRequestFinishedDelegate _callback;
        private readonly List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

        public HTTPRequest(Uri uri, OnRequestFinishedDelegate callback)
            : this(uri, HTTPMethods.Get, true, false, callback)
        {
        }

        /// <summary>
        /// In this stub isKeepAlive and disableCache are ignored and nothing is cached, whereas
        /// BestHTTP honours both.
        /// </summary>
        public HTTPRequest(Uri uri, HTTPMethods methodType, bool isKeepAlive, bool disableCache, OnRequestFinishedDelegate callback)
        {
            _uri = uri;
            _method = methodType;
            _callback = callback;
        }

        public void AddField(string fieldName, string value)
        {
            _fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }

        public void Send()
        {
            Interlocked.Increment(ref HTTPManager.Pending);
            Task.Run(async () =>
            {
                var response = await Exchange();
                HTTPManager.Finished.Enqueue(() => _callback(this, response));
            });
        }

        /// <summary>
        /// The response, or null when no answer came.
        /// </summary>
        private async Task<HTTPResponse> Exchange()
        {
            try
            {
                var message = new HttpRequestMessage(_method == HTTPMethods.Post ? HttpMethod.Post : HttpMethod.Get, _uri);
                if (_method == HTTPMethods.Post)
                {
                    message.Content = new FormUrlEncodedContent(_fields);
                }
                var cookie = HTTPManager.IsCookiesEnabled ? HTTPManager.Jar.GetCookieHeader(_uri) : "";
                if (cookie != "")
                {
                    message.Headers.Add("Cookie", cookie);
                }
                using (var answer = await HTTPManager.Client.SendAsync(message))
                {
                    List<Cookie> cookies = null;
                    if (answer.Headers.TryGetValues("Set-Cookie", out var setCookies))
                    {
                        cookies = setCookies.Select(Cookie.Parse).ToList();
                        if (HTTPManager.IsCookiesEnabled)
                        {
                            foreach (var setCookie in setCookies)
                            {
                                HTTPManager.Jar.SetCookies(_uri, setCookie);
                            }
                        }
                    }
                    return new HTTPResponse(await answer.Content.ReadAsByteArrayAsync(), cookies, answer.IsSuccessStatusCode);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class HTTPResponse
    {
        public byte[] Data { get; private set; }

        /// <summary>
        /// The cookies that this response set, null when it set none.
        /// </summary>
        public List<Cookie> Cookies { get; private set; }

        /// <summary>
        /// True when the status code is 2xx.
        /// </summary>
        public bool IsSuccess { get; private set; }

        public string DataAsText
        {
            get { return Encoding.UTF8.GetString(Data); }
        }

        public HTTPResponse(byte[] data, List<Cookie> cookies, bool isSuccess)
        {
            Data = data;
            Cookies = cookies;
            IsSuccess = isSuccess;
        }
    }
}

namespace BestHTTP.Cookies
{
    public class Cookie
    {
        public string Name { get; private set; }
        public string Value { get; private set; }

        /// <summary>
        /// Reads the name and value at the head of a Set-Cookie header.
        /// </summary>
        public static Cookie Parse(string setCookie)
        {
            var pair = setCookie.Split(';')[0].Split('=', 2);
            return new Cookie { Name = pair[0].Trim(), Value = pair.Length > 1 ? pair[1].Trim() : "" };
        }
    }
}
