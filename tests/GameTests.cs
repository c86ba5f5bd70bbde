/*
 * Integration tests drive the game through Player commands against an in-process quiz server and
 * assert on the rendered screen, the active scene and the persistent objects. ServerFixture starts
 * the server once for the GameTests class and stops it after the last test. Each test builds a
 * Player on the server's URL, then reads shared objects found with GameObject.FindObjectOfType.
 * Ajax tests call Player.Settle before asserting, because their results arrive through callbacks.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ELDAREN;
using ELDAREN.Example;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The quiz server stand-in, on a free loopback port.
/// </summary>
public class ServerFixture : IDisposable
{
    /// <summary>
    /// Port 0 makes the operating system pick a free port; the real address is read back from
    /// App.Urls once the server has started.
    /// </summary>
    public readonly WebApplication App = QuizServer.Server.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });

    public ServerFixture()
    {
        // Blocking until the server listens ensures no test sends a request before it can be
        // answered.
        App.StartAsync().Wait();
    }

    public void Dispose()
    {
        App.StopAsync().Wait();
    }
}

/// <summary>
/// What the game does, through the scripts as the player joins them.
/// </summary>
public class GameTests : IClassFixture<ServerFixture>
{
    private readonly string _url;

    public GameTests(ServerFixture server)
    {
        _url = server.App.Urls.First();
    }

    /// <summary>
    /// Returns the address of a loopback port with nothing listening on it, so requests to it fail
    /// to connect.
    /// </summary>
    private static string ClosedUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener releases the port, so connections to it are refused.
        listener.Stop();
        return url;
    }

    /// <summary>
    /// Types the code into the scanner input and presses the button, which submits the login.
    /// </summary>
    private static Player LoggedIn(string baseUrl, string code)
    {
        var player = new Player(baseUrl);
        player.Do("type " + code);
        player.Do("press");
        return player;
    }

    [Fact]
    public void StartUpKeepsThePersistentObjectAndOpensTheScanner()
    {
        var player = new Player(_url);
        var trans = GameObject.FindObjectOfType<Trans>();
        Assert.Same(GameObject.FindObjectOfType<DataController>().gameObject, trans.gameObject);
        Assert.Equal(_url + "/mobile-device/quizz/login/", trans[Trans.K.UrlLogin]);
        // The screen lists the scene name first, then one line per visible element.
        Assert.Equal("== 01.Scanner\ncamera: scanning\ninput: \n[Ok] can be pressed\n", player.Screen());
    }

    [Fact]
    public void ScannedCodeIsStoredAndOpensTheQuiz()
    {
        var player = new Player(_url);
        var camera = GameObject.FindObjectOfType<QRCodeDecodeController>();
        var scanLine = GameObject.FindObjectOfType<QrReader>().ScanLine;
        // A scan without a code leaves the camera running and stays on the scanner.
        player.Do("scan");
        Assert.True(camera.IsWorking);
        Assert.Equal("01.Scanner", Engine.Scene);

        player.Do("scan DEMO");
        var dataController = GameObject.FindObjectOfType<DataController>();
        Assert.Equal("DEMO", dataController.QrCode);
        Assert.Equal(SystemInfo.deviceUniqueIdentifier, dataController.Uuid);
        Assert.False(camera.IsWorking);
        Assert.False(scanLine.activeSelf);
        Assert.Equal("02.QCM", Engine.Scene);
    }

    [Fact]
    public void TypedCodeIsStoredAndOpensTheQuiz()
    {
        LoggedIn(_url, "DEMO");
        var dataController = GameObject.FindObjectOfType<DataController>();
        Assert.Equal("DEMO", dataController.QrCode);
        Assert.Equal(SystemInfo.deviceUniqueIdentifier, dataController.Uuid);
        Assert.Equal("02.QCM", Engine.Scene);
    }

    [Fact]
    public void LoginShowsTheQuizTitle()
    {
        var player = LoggedIn(_url, "DEMO");
        Assert.NotEmpty(GameObject.FindObjectOfType<DataController>().Token);
        Assert.Equal("== 02.QCM\n[Start] can be pressed\nLe grand quiz du football\nimage: 64x48\n", player.Screen());
    }

    [Theory]
    [InlineData("", "NOPE", "Fatal error", "Server didn't sent good information to go further.")]
    [InlineData("", "ANON", "Fatal error", "For safety reasons we can't continue.")]
    [InlineData("/nowhere", "DEMO", "Unexpected error", "Unexpected answer from the server (1)")]
    [InlineData(null, "DEMO", "Unexpected error", "?? Post response is null")]
    public void RefusedOrBrokenLoginShowsAnErrorThatQuits(string path, string code, string title, string detail)
    {
        // A null path selects a closed port, so the login post gets no response at all.
        var player = LoggedIn(path == null ? ClosedUrl() : _url + path, code);
        Assert.StartsWith("== 02.QCM\n" + title + "\n", player.Screen());
        Assert.Contains(detail, player.Screen());

        // The error dialog's button ends the game instead of returning to the scanner.
        player.Do("press");
        Assert.True(player.HasQuit);
    }

    [Fact]
    public void FirstQuestionShowsWithAButtonThatCantBePressed()
    {
        var player = LoggedIn(_url, "DEMO");
        player.Do("press");
        Assert.Equal("== 02.QCM\nimage: 64x48\nFootball\nC'est parti\u00A0! Qui a gagné la Coupe du monde 1998\u00A0?\n"
            + "(1) France\n(2) Brésil\n(3) Italie\n[Make a choice] can't be pressed\n", player.Screen());
    }

    [Fact]
    public void AnswersAreRecordedThroughTheLastQuestion()
    {
        var player = LoggedIn(_url, "DEMO");
        player.Do("press");
        // Picking option 2 twice, then option 1, leaves only option 1 recorded, as the assertion
        // on answers[1] shows.
        player.Do("choose 2");
        player.Do("choose 2");
        player.Do("choose 1");
        Assert.EndsWith("[Ok] can be pressed\n", player.Screen());
        player.Do("press");
        Assert.Contains("Combien de joueurs", player.Screen());
        player.Do("choose 2");
        player.Do("press");
        player.Do("choose 1");
        player.Do("choose 2");
        player.Do("press");

        var answers = GameObject.FindObjectOfType<Mcq>().AnswersChecked;
        Assert.Equal(new[] { 1, 2, 3 }, answers.Keys.OrderBy(k => k));
        // In this quiz data each answer id is the question number followed by the option number,
        // so question 3 with options 1 and 2 gives 31 and 32.
        Assert.Equal(new[] { 11 }, answers[1].answers_id);
        Assert.Equal(new[] { 22 }, answers[2].answers_id);
        Assert.Equal(new[] { 31, 32 }, answers[3].answers_id);
        Assert.NotNull(answers[3].datetime_displayed);
        Assert.NotNull(answers[3].datetime_answered);
    }

    [Fact]
    public void TranslationsComeInTheCurrentLanguage()
    {
        new Player(_url);
        GameObject.FindObjectOfType<Trans>().SetLanguage("en");
        JsonTranslations answer = null;
        // "unknown" has no translation and comes back unchanged.
        GameObject.FindObjectOfType<DataController>().AjaxTrans(new[] { "start", "unknown" }, j => answer = j);
        Player.Settle();
        Assert.Equal(new[] { "Start", "unknown" }, answer.translations);
    }

    [Fact]
    public void AjaxGetAndGetThenPostThroughTheCsrfCheck()
    {
        new Player(_url);
        var ajax = new Ajax<JsonTranslations>();
        JsonTranslations answer = null;
        // Each trailing lambda supplies the message for one failure stage: get, conversion,
        // missing cookies, missing CSRF token.
        ajax.Get(_url + "/en/j/trans", j => answer = j, Assert.Fail, () => "get", () => "conversion", () => "no cookies", () => "no csrf");
        Player.Settle();
        Assert.Empty(answer.translations);

        // The first request fetches the page that supplies the cookies and CSRF token; the second
        // posts the parameters with them.
        ajax.GetThenPost(_url + "/en/j/trans", _url + "/en/j/trans", j => answer = j,
            () => new[] { new Parameter { name = "trans", value = "{\"translations\":[\"start\"]}" } },
            Assert.Fail, () => "post", () => "conversion", () => "no cookies", () => "no csrf");
        Player.Settle();
        Assert.Equal(new[] { "Start" }, answer.translations);
    }

    [Theory]
    [InlineData(false, "/media/blank.png", "conversion")]
    [InlineData(false, null, "get")]
    [InlineData(true, "/media/blank.png", "no cookies")]
    public void AjaxFailuresEndInTheCallersMessage(bool thenPost, string path, string message)
    {
        new Player(_url);
        // The image path answers but does not return JSON, and a null path gives a refused
        // connection.
        var urlGet = path == null ? ClosedUrl() : _url + path;
        string error = null;
        if (thenPost)
        {
            // The parameter factory can be null because the post is never reached.
            new Ajax<JsonTranslations>().GetThenPost(urlGet, _url + "/en/j/trans", j => Assert.Fail("no failure"), null,
                e => error = e, () => "get", () => "conversion", () => "no cookies", () => "no csrf");
        }
        else
        {
            new Ajax<JsonTranslations>().Get(urlGet, j => Assert.Fail("no failure"),
                e => error = e, () => "get", () => "conversion", () => "no cookies", () => "no csrf");
        }
        Player.Settle();
        Assert.Equal(message, error);
    }

    [Fact]
    public void QuizSceneWithoutThePersistentSceneLoadsIt()
    {
        new Player(_url);
        // Booting straight into the quiz scene sends the game back to the scanner once the
        // persistent scene has been loaded.
        Engine.Boot("02.QCM");
        Player.Settle();
        Assert.NotNull(GameObject.FindObjectOfType<DataController>());
        Assert.Equal("01.Scanner", Engine.Scene);
    }
}
