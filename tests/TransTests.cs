/*
 * Checks that Trans rebuilds its URLs from the base URL and the language, and keeps a URL that was
 * set directly.
 */
using ELDAREN;
using UnityEngine;
using Xunit;

public class TransTests
{
    [Fact]
    public void LanguageAndBaseUrlRebuildTheUrls()
    {
        var t = new GameObject("Persistent").AddComponent<Trans>();
        t.BaseUrl = "http://one";
        // The URLs are built only after Start runs.
        t.Start();
        Assert.Equal("http://one/mobile-device/quizz/login/", t[Trans.K.UrlLogin]);
        Assert.Equal("http://one/fr/j/trans", t[Trans.K.UrlTrans]);

        t.SetLanguage("en");
        // "de" is not taken, so the language stays "en".
        t.SetLanguage("de");
        Assert.Equal("http://one/en/j/trans", t[Trans.K.UrlTrans]);

        t.BaseUrl = "http://two";
        Assert.Equal("http://two/en/j/trans", t[Trans.K.UrlTrans]);
        Assert.Equal("http://two/mobile-device/quizz/login/", t[Trans.K.UrlLogin]);

        // A URL set directly overrides the one built from the base URL.
        t[Trans.K.UrlQuestions] = "http://three/questions";
        Assert.Equal("http://three/questions", t[Trans.K.UrlQuestions]);
    }
}
