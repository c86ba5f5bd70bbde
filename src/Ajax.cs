/*
 * Wraps asynchronous BestHTTP requests. Each one ends by deserializing the response body into T
 * and passing it to a caller callback, and every failure goes to a fatal-error callback with a
 * message built on demand. Get sends a GET. When a POST URL is stored, GetFinished reads the
 * "csrftoken" response cookie and sends a follow-up POST carrying that value plus the caller's
 * fields; otherwise it converts the GET response itself. Post sends a single POST directly. The
 * public methods store their callbacks in instance fields that the completion handlers read later,
 * so overlapping calls on one instance share these settings.
 */
using System;
using System.Collections.Generic;
using BestHTTP;
using BestHTTP.Cookies;
using UnityEngine;

namespace ELDAREN {
    public class Ajax<T> {
        public delegate void CallbackAjaxFinished(T j);

        public delegate string CallbackErrorMessage();

        public delegate Parameter[] CallbackGetPostParameters();

        public delegate void CallbackDisplayFatalError(string error);

        private CallbackDisplayFatalError _cbDisplayFatalError;

        /// <summary>
        /// Each message callback is invoked only when its failure happens, so the caller can build
        /// the text lazily. The GET-null slot is filled only by Get, and the POST-null slot only by
        /// GetThenPost and Post.
        /// </summary>
        private CallbackErrorMessage _cbErrorMessageGetResponseIsNull;
        private CallbackErrorMessage _cbErrorMessagePostResponseIsNull;
        private CallbackErrorMessage _cbErrorMessageConversionProblem;
        private CallbackErrorMessage _cbErrorMessageNoCookies;
        private CallbackErrorMessage _cbErrorMessageNoCsrf;
        
        private IJsonSerializer<T> _serializer;
        private CallbackAjaxFinished _cbAjaxFinished;
        /// <summary>
        /// When non-null, GetFinished turns the GET into a GET-then-POST. It is never reset, so
        /// after Post or GetThenPost has run on this instance, later Get calls also post.
        /// </summary>
        private string _urlPost;
        private CallbackGetPostParameters _cbPostParameters;

        /// <summary>
        /// Filled from the "csrftoken" cookie in GetFinished and reused by Post on the same
        /// instance. It stays null on a fresh instance, and in that case Post sends no token field.
        /// </summary>
        private string _csrfmiddlewaretoken;

        /// <summary>
        /// Fails fast before any request is sent, throwing NullReferenceException with the label in
        /// the message, e.g. "Url get is null (should never be null)".
        /// </summary>
        private static void RaiseExceptionIfNull(object o, string error)
        {
            if (o==null)
            {
                throw new NullReferenceException($"{error} is null (should never be null)");
            }
        }

        /// <summary>
        /// Shared tail of both request kinds. It picks the null-response message by isGet,
        /// deserializes DataAsText and hands the result to _cbAjaxFinished.
        /// </summary>
        private void ConvertThenCallback(HTTPResponse response, bool isGet)
        {
            if (response == null)
            {
                _cbDisplayFatalError(isGet ? _cbErrorMessageGetResponseIsNull() : _cbErrorMessagePostResponseIsNull());
                return;
            }
            
            T t;
            try
            {
                // Created only when the caller passed no serializer. Because Get and Post
                // overwrite the field, passing null there brings back the default on the next
                // conversion.
                if (_serializer == null)
                {
                    _serializer = new DefaultJsonSerializer<T>();
                }
                t = _serializer.Deserialize(response.DataAsText);
            }
            catch (ArgumentException)
            {
                // Only ArgumentException counts as a conversion failure; any other exception from
                // Deserialize propagates out of this handler.
                _cbDisplayFatalError(_cbErrorMessageConversionProblem());
                return;
            }
            // A deserialization that succeeds but yields null is thrown rather than reported
            // through the fatal-error callback, so the finished callback never receives null.
            RaiseExceptionIfNull(t, "Result conversion");
            _cbAjaxFinished(t);
        }
        
        /// <summary>
        /// Completion handler for every POST, whether sent by Post or chained from GetFinished; it
        /// reuses the same conversion with the POST-null message.
        /// </summary>
        private void PostFinished(HTTPRequest request, HTTPResponse response)
        {
            DebugResponseCookies(response);
            ConvertThenCallback(response, false);
            
        }

        private static void DebugCookies(List<Cookie> l)
        {
            foreach (var c in l)
            {
            }
        }

        /// <summary>
        /// Logs only when the response or its cookie list is null; when cookies are present it logs
        /// nothing.
        /// </summary>
        private static void DebugResponseCookies(HTTPResponse response)
        {
            if (response == null)
            {
                Debug.Log("response == null !");
                return;
            }

            if (response.Cookies == null)
            {
                Debug.Log("No cookies !");
                return;
            }

            DebugCookies(response.Cookies);
        }

        /// <summary>
        /// Will do a GET, then a POST with CSRF token (should we need it)
        /// </summary>
        private void GetFinished(HTTPRequest request, HTTPResponse response)
        {
            Debug.Log("GetFinished: entering ...");
            DebugResponseCookies(response);
            // With no POST URL stored, the GET response is itself the result, so isGet is true and
            // the GET-null message applies.
            if (_urlPost == null)
            {
                //no post is requested
                ConvertThenCallback(response, true);
                return;
            }
            Debug.Log("try post");
           
            if (response == null)
            {
                _cbDisplayFatalError(_cbErrorMessageGetResponseIsNull());
                return;
            }

            // A missing cookie list and a missing "csrftoken" cookie each end the chain with their
            // own message, and no POST is sent.
            if (response.Cookies == null)
            {
                _cbDisplayFatalError(_cbErrorMessageNoCookies());
                return;
            }

            // Matches the cookie name exactly and takes the first match in the list.
            var c = response.Cookies.Find(e => e.Name == "csrftoken");
            if (c == null)
            {
                _cbDisplayFatalError(_cbErrorMessageNoCsrf());
                return;
            }
            
            // Kept on the instance so a later Post on the same object can send it without a new
            // GET.
            _csrfmiddlewaretoken = c.Value;

            var postRequest = new HTTPRequest(new Uri(_urlPost), HTTPMethods.Post, true, true, PostFinished);
            
            Debug.Log($"_csrfmiddlewaretoken = {(_csrfmiddlewaretoken != null ? "***" : "null")}");
            // Sent as a form field named csrfmiddlewaretoken carrying the cookie value unchanged.
            postRequest.AddField("csrfmiddlewaretoken", _csrfmiddlewaretoken);
            
            //adding user fields
            if (_cbPostParameters!=null)
            {
                // The parameter callback runs only now, after the GET has completed, so the values
                // it returns reflect state at POST time rather than at the GetThenPost call.
                foreach (var field in _cbPostParameters())
                {
                    postRequest.AddField(field.name, field.value);
                }
            }

            Debug.Log("r.Send();...");
            
            postRequest.Send();
        }

        /// <summary>
        /// Checks every argument except cbDisplayFatalError, stores them, then sends the GET. The
        /// result arrives later in GetFinished, not when this method returns.
        /// </summary>
        public void Get(string url, 
            CallbackAjaxFinished cbAjaxFinished,
            CallbackDisplayFatalError cbDisplayFatalError,
            CallbackErrorMessage cbErrorMessageGetResponseIsNull, 
            CallbackErrorMessage cbErrorMessageConversionProblem,
            CallbackErrorMessage cbGetMsgNoCookies,
            CallbackErrorMessage cbErrorMessageNoCsrf,
            IJsonSerializer<T> serializer = null)
        {
            RaiseExceptionIfNull(url, "Url get");
            RaiseExceptionIfNull(cbAjaxFinished, "Callback Ajax finished");
            RaiseExceptionIfNull(cbErrorMessageGetResponseIsNull, "Error msg get");
            RaiseExceptionIfNull(cbErrorMessageConversionProblem, "Error conv.");
            RaiseExceptionIfNull(cbGetMsgNoCookies, "Error msg no cookies");
            RaiseExceptionIfNull(cbErrorMessageNoCsrf, "Error msg no CSRF");
            
            _cbAjaxFinished = cbAjaxFinished;
            _cbDisplayFatalError = cbDisplayFatalError;
            _cbErrorMessageGetResponseIsNull = cbErrorMessageGetResponseIsNull;
            _cbErrorMessageConversionProblem = cbErrorMessageConversionProblem;
            _cbErrorMessageNoCookies = cbGetMsgNoCookies;
            _cbErrorMessageNoCsrf = cbErrorMessageNoCsrf;
            // Replaces any serializer stored by an earlier call, so the value passed here decides
            // how this response is converted.
            _serializer = serializer;
            
            
            
            var request = new HTTPRequest(new Uri(url), HTTPMethods.Get, true, true, GetFinished);
            
            request.Send();
        }

        /// <summary>
        /// For contents' retrieving (GET) then pushing (POST) to server. Don't forget to activate cookies (HTTPManager.IsCookiesEnabled = true;) beforehand
        /// </summary>
        /// <param name="urlGet">The url from which ajax should retrieve server content</param>
        /// <param name="urlPost">The url to which ajax should push content</param>
        /// <param name="cbAjaxFinished">Callback to be called at the end of processing</param>
        /// <param name="cbPostParameters">The callback that will retreive elements to transmit to server</param>
        public void GetThenPost(string urlGet, string urlPost, 
            CallbackAjaxFinished cbAjaxFinished, 
            CallbackGetPostParameters cbPostParameters,
            CallbackDisplayFatalError cbDisplayFatalError,
            CallbackErrorMessage cbErrorMessagePostResponseIsNull,
            CallbackErrorMessage cbErrorMessageConversionProblem,
            CallbackErrorMessage cbGetMsgNoCookies,
            CallbackErrorMessage cbErrorMessageNoCsrf,
            IJsonSerializer<T> serializer = null)
        {
            
            // urlGet is not checked here; Get checks it after the POST settings below are already
            // stored.
            RaiseExceptionIfNull(urlPost, "Url post");
            RaiseExceptionIfNull(cbAjaxFinished, "Callback Ajax finished");
            RaiseExceptionIfNull(cbErrorMessagePostResponseIsNull, "Post null");
            RaiseExceptionIfNull(cbErrorMessageConversionProblem, "Conv pb");
            RaiseExceptionIfNull(cbGetMsgNoCookies, "Error msg no cookies");
            RaiseExceptionIfNull(cbErrorMessageNoCsrf, "Error msg no CSRF");
            
            // These fields must be set before Get sends the request, because GetFinished reads
            // _urlPost and _cbPostParameters to decide on the POST. Get is then given
            // cbErrorMessagePostResponseIsNull in its GET-null slot, so a null GET response in
            // this chain shows the POST-null message.
            _urlPost = urlPost;
            _cbPostParameters = cbPostParameters;
            _cbAjaxFinished = cbAjaxFinished;
            _cbDisplayFatalError = cbDisplayFatalError;
            _cbErrorMessagePostResponseIsNull = cbErrorMessagePostResponseIsNull;
            _cbErrorMessageConversionProblem = cbErrorMessageConversionProblem;
            _cbErrorMessageNoCookies = cbGetMsgNoCookies;
            _cbErrorMessageNoCsrf = cbErrorMessageNoCsrf;
            
            //GET then POST
            Get(urlGet, cbAjaxFinished, cbDisplayFatalError, cbErrorMessagePostResponseIsNull, cbErrorMessageConversionProblem, cbGetMsgNoCookies, cbErrorMessageNoCsrf, serializer);
        }

        /// <summary>
        /// Sends one POST with no preceding GET. The CSRF field is added only if an earlier
        /// GetFinished on this instance stored a token, and cbPostParameters is used right here
        /// rather than stored.
        /// </summary>
        public void Post(string urlPost,
            CallbackAjaxFinished cbAjaxFinished, 
            CallbackGetPostParameters cbPostParameters,
            CallbackDisplayFatalError cbDisplayFatalError,
            CallbackErrorMessage cbErrorMessagePostResponseIsNull,
            CallbackErrorMessage cbErrorMessageConversionProblem,
            CallbackErrorMessage cbGetMsgNoCookies,
            IJsonSerializer<T> serializer = null)
        {
            
            RaiseExceptionIfNull(urlPost, "Url post");
            RaiseExceptionIfNull(cbAjaxFinished, "Callback Ajax finished");
            RaiseExceptionIfNull(cbErrorMessagePostResponseIsNull, "Msg post null");
            RaiseExceptionIfNull(cbErrorMessageConversionProblem, "Error conv.");
            RaiseExceptionIfNull(cbGetMsgNoCookies, "Error msg no cookies");
            
            _urlPost = urlPost;
            _cbAjaxFinished = cbAjaxFinished;
            _cbDisplayFatalError = cbDisplayFatalError;
            _cbErrorMessagePostResponseIsNull = cbErrorMessagePostResponseIsNull;
            _cbErrorMessageConversionProblem = cbErrorMessageConversionProblem;
            _cbErrorMessageNoCookies = cbGetMsgNoCookies;
            _serializer = serializer;
            
            //POST
            var request = new HTTPRequest(new Uri(_urlPost), HTTPMethods.Post, true, true, PostFinished);
            
            // Logs only whether a token exists, masking its value.
            Debug.Log($"_csrfmiddlewaretoken = {(_csrfmiddlewaretoken != null ? "***" : "null")}");
            
            if (_csrfmiddlewaretoken!=null)
            {
                request.AddField("csrfmiddlewaretoken", _csrfmiddlewaretoken);
            }
            else
            {
                Debug.Log("_csrfmiddlewaretoken == null -> we don't add it");
            }
            
            //adding user fields
            if (cbPostParameters!=null)
            {
                foreach (var field in cbPostParameters())
                {
                    request.AddField(field.name, field.value);
                }
            }
            
            request.Send();
        }
    }
}
