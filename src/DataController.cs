/*
 * Unity component that survives scene loads and issues three server calls: login, questions and
 * translations. Each call goes through a new Ajax instance that posts form fields and forwards the
 * parsed model to an optional callback. Start enables BestHTTP cookies, puts the cookie cache in a
 * folder named by Uuid and fetches the Trans component whose URLs the calls read, so the calls
 * rely on Start having run. Failures map to fixed messages built in the constructor, and these
 * reach the UI only when CbAjaxFatalError is set.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BestHTTP;
using BestHTTP.Cookies;
using UnityEngine.Events;
using UnityEngine.SceneManagement;


namespace ELDAREN
{
    public class DataController : MonoBehaviour
    {
       
        public delegate void CallAjaxFatalError(string message);
        public delegate void CallbackAjaxFinished(JsonLoginAnswer j);
        
        /// <summary>
        /// Keys into _fatalErrors; the Ajax error callbacks look up their text here only at the
        /// moment a failure occurs.
        /// </summary>
        enum FatalError
        {
            GetResponseIsNull,
            PostResponseIsNull,
            NoAnswer,
            UnexpectedAnswer,
            NoCookies,
            NoCsrf1,
            ConversionProblem1,
        }

        private readonly Dictionary<FatalError, string> _fatalErrors;

        /// <summary>
        /// Source of the endpoint URLs, indexed by Trans.K. It is null until Start runs, so an Ajax
        /// method called earlier throws on the URL lookup.
        /// </summary>
        private Trans _t;
        
        /// <summary>
        /// QrCode is appended to the login and questions URLs; Uuid is sent as the "mobile" field
        /// and names the cookie folder.
        /// </summary>
        public string QrCode;
        public string Uuid;
        public CallAjaxFatalError CbAjaxFatalError;

        /// <summary>
        /// Passed to Ajax as the fatal-error callback, so when no handler is assigned, an error is
        /// dropped instead of invoking a null delegate.
        /// </summary>
        private void TryDisplayFatalError(string message)
        {
            if (CbAjaxFatalError!=null)
            {
                CbAjaxFatalError(message);
            }
        }


        public delegate void CallbackAjaxQuestionsFinished(JsonQuestions j);
        public delegate void CallbackTransFinished(JsonTranslations j);


        /// <summary>
        /// AjaxQuestions sends this value as the "token" field.
        /// </summary>
        public string Token; //the one from login result



        public void AjaxLogin(CallbackAjaxFinished cb)
        {
            // A fresh Ajax per call has no CSRF token from an earlier GET, so Post sends only the
            // "mobile" field. For example, base URL "B" and QrCode "Q" give "B/Q".
            Ajax<JsonLoginAnswer> a = new Ajax<JsonLoginAnswer>();
            a.Post(_t[Trans.K.UrlLogin] + "/" + QrCode,
                j =>
                {
                    if (cb != null)
                    {
                        cb(j);
                    }
                } , 
                () => new[]{    
                    new Parameter() {name = "mobile", value = Uuid},
                },
                TryDisplayFatalError,
                () => _fatalErrors[FatalError.PostResponseIsNull],
                () => _fatalErrors[FatalError.ConversionProblem1],
                () => _fatalErrors[FatalError.NoCookies],
                new JsonLoginAnswerSerializer());
        }

        public void AjaxQuestions(CallbackAjaxQuestionsFinished cb = null)
        {
            Ajax<JsonQuestions> a = new Ajax<JsonQuestions>();
            // No serializer is passed, so the default JSON serializer in Ajax builds
            // JsonQuestions.
            a.Post(_t[Trans.K.UrlQuestions] + "/" + QrCode,
                j =>
                {
                    //question_id;title;theme;[]images;available_answers =>{answer_id;label;[]images}
                    if (cb != null)
                    {
                        cb(j);
                    }
                },
                () => new[]{    
                    new Parameter() {name = "token", value = Token},
                },
                TryDisplayFatalError,
                () => _fatalErrors[FatalError.PostResponseIsNull],
                () => _fatalErrors[FatalError.ConversionProblem1],
                () => _fatalErrors[FatalError.NoCookies]
                );

        }

        /// <summary>
        /// Calls the translation service
        /// </summary>
        /// <param name="translations">Array of translation queries - you send names of translation, you don't control their retrieval order :-)</param>
        /// <param name="cbTransFinished">you receive a json of the form {'label1' : 'translation1', 'label2' : 'translation2}</param>
        public void AjaxTrans(string[] translations, CallbackTransFinished cbTransFinished)
        {
            Ajax<JsonTranslations> a = new Ajax<JsonTranslations>();
            // For example, translations {"a","b"} are sent as the "trans" field with the value
            // {"translations":["a","b"]} produced by JsonUtility.ToJson.
            var tr = new JsonTranslations() {translations = translations};
            Debug.Log("_t[Trans.K.UrlTrans]="+_t[Trans.K.UrlTrans]);

            // Unlike login and questions, this URL gets no QrCode suffix.
            a.Post(_t[Trans.K.UrlTrans],
                j =>
                {
                    if (cbTransFinished != null)
                    {
                        cbTransFinished(j);
                    }
                },
                () => new[]{    
                    new Parameter() {name = "trans", value = JsonUtility.ToJson(tr)},
                },
                TryDisplayFatalError,
                () => _fatalErrors[FatalError.PostResponseIsNull],
                () => _fatalErrors[FatalError.ConversionProblem1],
                () => _fatalErrors[FatalError.NoCookies]
                );

        }

       
        public void Start()
        {
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            DontDestroyOnLoad(gameObject); //cause we are loaded before scene (in the first script component of the first scene)
            SceneManager.LoadScene("01.Scanner");
            HTTPManager.IsCookiesEnabled = true;
            var path = Path.Combine(Application.persistentDataPath, "Cookies/");
            // The lambda reads Uuid each time BestHTTP asks for the folder, so cookies land in
            // persistentDataPath/Cookies/ followed by Uuid's value at that moment.
            HTTPManager.RootCacheFolderProvider = () => Path.Combine(path, Uuid);
            _t = GetComponent<Trans>();
        }

        /// <summary>
        /// Builds the message table when the object is created, before any Unity callback, and
        /// every key the Ajax lambdas look up is present in it.
        /// </summary>
        public DataController()
        {
            var fatalErrors = new Dictionary<FatalError, string>();
            fatalErrors.Add(FatalError.GetResponseIsNull, "?? Get response is null");
            fatalErrors.Add(FatalError.PostResponseIsNull, "?? Post response is null");
            fatalErrors.Add(FatalError.NoAnswer, "?? No answer from the server\nMake sure you have internet connexion");
            fatalErrors.Add(FatalError.UnexpectedAnswer, "Unexpected answer from the server");
            fatalErrors.Add(FatalError.NoCookies, "No cookies from the server");
            fatalErrors.Add(FatalError.NoCsrf1, "No CSRF from the server (1)");
            fatalErrors.Add(FatalError.ConversionProblem1, "Unexpected answer from the server (1)");
            this._fatalErrors = fatalErrors;
        }
    }
}
