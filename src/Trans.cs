/*
 * Holds the server URLs as pairs of a raw part and a built value, and rebuilds the built values
 * when the base or the language changes. Start and the BaseUrl setter build each value as the
 * base, a slash, the raw path and a trailing slash. UpdateTranslations then sets the base's own
 * built value to base/lang/ and puts it in front of each key in _urlsToUpdate. The object survives
 * scene loads. Callers read built values through the indexer, while the BaseUrl getter returns the
 * raw base.
 */
using SimpleJSON;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ELDAREN
{
    public class Trans : MonoBehaviour
    {
        public enum K
        {
            BaseUrl
            , UrlLogin
            , UrlTrans
            , UrlQuestions
        }

        /// <summary>
        /// Index into GetLanguages; its default of 0 selects "fr".
        /// </summary>
        int _currentLanguage;
        private class Translation
        {
            public string Orig;
            public string Curr;
        }
        /// <summary>
        /// Holds one entry for every K value, so the indexer never misses a key.
        /// </summary>
        private readonly Dictionary<K, Translation> _v;

        private readonly K[] _urlsToUpdate;

        public Trans()
        {
            this._v = new Dictionary<K, Translation>
             {
                 { K.BaseUrl
                , new Translation { Orig = "https://quiz.example"
                } }
                , { K.UrlLogin
                , new Translation { Orig = "mobile-device/quizz/login"
                } }
                , { K.UrlTrans
                , new Translation { Orig = "j/trans"
                } }
                , { K.UrlQuestions
                , new Translation { Orig = "mobile-device/quizz/questions"
                } }
            };

            // also translated but with the prefix
            this._urlsToUpdate = new K[] { K.UrlTrans };
        }

        private static string[] GetLanguages()
        {
            return new string[] { "fr", "en" };
        }

        private string L
        {
            get
            {
                return GetLanguages()[_currentLanguage];
            }
        }

        /// <summary>
        /// An unknown code leaves the current language unchanged, but the URLs are still rebuilt.
        /// </summary>
        public void SetLanguage(string l)
        {
            int li = Array.IndexOf(GetLanguages(), l);

            if (li >= 0)
            {
                this._currentLanguage = li;
            }

            UpdateTranslations();
        }

        public string BaseUrl
        {
            set
            {
                // Setting the base rebuilds the URLs at once, as Start builds them, so they always
                // follow the latest base.
                this._v[K.BaseUrl].Orig = value;
                foreach (var kv in this._v)
                {
                    if (kv.Key != K.BaseUrl)
                    {
                        kv.Value.Curr = value + "/" + kv.Value.Orig + "/";
                    }
                }
                UpdateTranslations();
            }
            get
            {
                return this._v[K.BaseUrl].Orig;
            }
        }

        public string this[K index]
        {
            set
            {
                // A value set here lasts until the next BaseUrl set or Start rebuild.
                // UpdateTranslations replaces it only for the base, for keys in _urlsToUpdate and
                // for empty values.
                this._v[index].Curr = value;
            }
            get
            {
                return this._v[index].Curr;
            }
        }

        public void UpdateTranslations()
        {
            // With base B and language "en", the base becomes "B/en/" and UrlTrans becomes
            // "B/en/j/trans", with no trailing slash.
            _v[K.BaseUrl].Curr = _v[K.BaseUrl].Orig + "/" + L + "/";

            // prefix with lang code

            var prefix = _v[K.BaseUrl].Curr;
            foreach (K urlK in _urlsToUpdate)
            {
                _v[urlK].Curr = prefix + _v[urlK].Orig;
            }

            foreach (var kv in this._v)
            {
                // An empty built value falls back to the raw part.
                if (kv.Value.Curr == "")
                {
                    kv.Value.Curr = kv.Value.Orig;
                }
            }
        }

        public void Start()
        {
            DontDestroyOnLoad(gameObject);

            string baseUrl = _v[K.BaseUrl].Orig;

            foreach (var kv in this._v)
            {
                // The base itself is not prefixed with itself.
                if (kv.Key == K.BaseUrl)
                {
                    continue;
                }

                kv.Value.Curr = baseUrl
                    + "/" + kv.Value.Orig + "/"
                ;
            }

            UpdateTranslations();
        }
    }
}
