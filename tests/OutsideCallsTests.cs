/*
 * Tests how the game deals with the outside world: the platform page stopping music, a curved
 * ribbon label, glow padding on a picked fruit, queued Facebook events, JSON posts over HTTP, and
 * app info read from environment variables. Most tests drive the game through the GameTest helpers
 * (Launch, Tap, Wait, Printed) and then check printed log lines or mesh vertices. The private
 * helpers at the end do three jobs: they walk to the lobby or to a fruit on a level, they measure
 * meshes, and they run a one-shot local HTTP listener so Post can be checked against a real
 * socket. Every environment variable a test sets is cleared in a finally block, so later tests
 * never inherit it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Facebook.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class OutsideCallsTests : GameTest
{
    /// <summary>
    /// Path of the ribbon label node, shared by the three label tests.
    /// </summary>
    private const string Label = "IMG_TopAwardRibbon/TMP_TopAwardLabel";

    /// <summary>
    /// Target type for the test server's JSON answer; its field names match the keys "name" and
    /// "points" that the answer carries.
    /// </summary>
    public class Score
    {
        public string name;
        public int points;
    }

    [Fact]
    public void PlatformPageStopsTheMusicAtOnce()
    {
        LaunchToStart();
        Tap("BTN_GameStart");
        Assert.Contains("[sound] loop BGM_RetroFruitStand", Printed);
        // The count is taken first so only lines printed after Platform() are checked, and those
        // two must come first and in this order.
        int before = Printed.Count;
        PlayerCommands.Platform();
        Assert.Equal(new[] { "[AppRuntimes] platform page opened", "[sound] stop BGM_RetroFruitStand" }, Printed.Skip(before).Take(2));
    }

    [Fact]
    public void RibbonLabelIsBentAndStaysBentWhenItsTextChanges()
    {
        ToLobby();
        TMP_Text label = PlayerCommands.Find(Label).GetComponent<TMP_Text>();
        Assert.True(Bent(label));
        // Bent up, the ends rise, so the end glyphs lean outwards along the curve: the outer
        // bottom corner of each is the higher one.
        IReadOnlyList<Vector3> quads = label.ShownVertices;
        // With four vertices per glyph, indexes 0 and 3 belong to the first glyph and Count-4 and
        // Count-1 to the last, so the two end glyphs must tilt in opposite directions.
        Assert.True(quads[0].y > quads[3].y && quads[quads.Count - 1].y > quads[quads.Count - 4].y);
        Tap("BTN_Settings");
        Tap("IMG_SwitchLanuage/Button");
        Tap("GRP_ES");
        Tap("BTN_Confirm");
        // The short wait gives the label time to rebuild its mesh for the Spanish text before it
        // is read.
        Wait(0.1f);
        Assert.Contains("\"PREMIO MÁXIMO 1,200\"", Line(Label));
        // Four shown vertices per non-whitespace character means spaces add no quad and no quads
        // from the English text are left behind.
        Assert.Equal(4 * label.text.Count(c => !char.IsWhiteSpace(c)), label.ShownVertices.Count);
        Assert.True(Bent(label));
    }

    [Fact]
    public void ArcAmountZeroLeavesTheLabelFlat()
    {
        ToLobby();
        GameObject node = PlayerCommands.Find(Label);
        TMP_Text label = node.GetComponent<TMP_Text>();
        node.GetComponent<TMPArcBend>().SetArcAmount(0f);
        // With arc amount zero every glyph's first vertex sits at one height, so Distinct leaves a
        // single value.
        Assert.Single(Bottoms(label).Distinct());
        label.text = "TOP 9";
        Wait(0.1f);
        // "TOP 9" has four non-whitespace characters, so four quads, and they must stay level
        // after the text change rebuilds the mesh.
        Assert.Equal(4, Bottoms(label).Count);
        Assert.Single(Bottoms(label).Distinct());
    }

    [Fact]
    public void PickedFruitQuadGrowsByTheGlowRadius()
    {
        string fruit = ToLevelFruit();
        Image image = PlayerCommands.Find(fruit).GetComponent<Image>();
        float flat = Width(image);
        Tap(fruit);
        float radius = image.material.GetFloat("_GlowRadius");
        Assert.True(radius > 0f);
        // The glow adds its radius of padding on both sides, in sprite pixels, and Scale turns
        // that into rect units; for example, a radius of 10 with a rect twice the sprite's width
        // adds 2 × 10 × 2 = 40 to the width.
        Assert.Equal(2f * radius * Scale(image), Width(image) - flat, 3);
        // A second tap unpicks the fruit, and the quad must shrink back to its flat width.
        Tap(fruit);
        Assert.Equal(flat, Width(image), 3);
    }

    [Fact]
    public void PaddingFollowsTheGlowRadius()
    {
        string fruit = ToLevelFruit();
        Image image = PlayerCommands.Find(fruit).GetComponent<Image>();
        float flat = Width(image);
        Tap(fruit);
        image.material.SetFloat("_GlowRadius", 20f);
        // The wait lets the image pick up the new radius; 20 should then add 40 sprite pixels of
        // width, scaled.
        Wait(0.02f);
        Assert.Equal(40f * Scale(image), Width(image) - flat, 3);
        image.material.SetFloat("_GlowRadius", 0f);
        Wait(0.02f);
        Assert.Equal(flat, Width(image), 3);
    }

    [Fact]
    public void FacebookEventsWaitForInitAndFollowTheTrackingAnswer()
    {
        Launch();
        // Clears Facebook state so an Init from an earlier test does not leak into this one.
        FB.Reset();
        Environment.SetEnvironmentVariable("GAME_ATT_STATUS", "DENIED");
        try
        {
            FBHandler.RequestAtt();
        }
        finally
        {
            Environment.SetEnvironmentVariable("GAME_ATT_STATUS", null);
        }
        // The denied answer is stored as 2, and -1 here would mean it was never stored.
        Assert.Equal(2, PlayerPrefs.GetInt("LOCAL_ATT_STATUS", -1));
        // Logged before Init, so it is only queued and prints nothing yet.
        FBHandler.LogEvent("purchased", "{\"value\":4.99,\"currency\":\"USD\"}");
        Assert.Empty(FbLines());
        // The app id is trimmed from " 123 ", and the second Init is ignored: the expected lines
        // show one init only, with id 123.
        FBHandler.Init(" 123 ", "tok");
        FBHandler.Init("456", "other");
        FBHandler.LogEvent("addtowishlist", "{\"value\":1}");
        // Tracking and id collection are off because of the denied answer, and the queued purchase
        // replays after activation, ahead of the event logged after Init.
        Assert.Equal(new[]
        {
            "[fb] native credentials set for app id 123 with a token",
            "[fb] init with app id 123",
            "[fb] advertiser tracking off",
            "[fb] advertiser id collection off",
            "[fb] activate app",
            "[fb] purchase 4.99 currency=USD fb_currency=USD",
            "[fb] app event fb_mobile_add_to_wishlist value=1 fb_currency=",
        }, FbLines());
    }

    [Fact]
    public void QueuedEventsReplayInOrderAndUnknownNamesGoAsCustomEvents()
    {
        Launch();
        FB.Reset();
        FBHandler.LogEvent("addtocart", "{\"value\":2}");
        FBHandler.LogEvent("level_up", "{\"value\":3}");
        // Padded name and no value: it is trimmed to a standard event and sent with value=0.
        FBHandler.LogEvent(" completeregistration ", "{}");
        // The capital P keeps it from matching "purchased", so it goes out as a custom event under
        // its own name.
        FBHandler.LogEvent("Purchased", "{\"value\":5}");
        // With no arguments, Init uses the default app id and then replays the queue in logging
        // order.
        FBHandler.Init();
        Assert.Equal(new[]
        {
            "[fb] init with the default app id",
            "[fb] advertiser tracking off",
            "[fb] advertiser id collection off",
            "[fb] activate app",
            "[fb] app event fb_mobile_add_to_cart value=2 fb_currency=",
            "[fb] app event level_up value=3 fb_currency=",
            "[fb] app event fb_mobile_complete_registration value=0 fb_currency=",
            "[fb] app event Purchased value=5 fb_currency=",
        }, FbLines());
    }

    [Fact]
    public void DataThatIsNotAJsonObjectIsDropped()
    {
        Launch();
        FB.Reset();
        FBHandler.LogEvent("purchased", "[4.99]");
        FBHandler.LogEvent("addtocart", "{\"value\":1}");
        FBHandler.Init();
        FBHandler.LogEvent("purchased", "\"4.99\"");
        // The last line is still the add-to-cart event, which shows the string data after Init
        // printed nothing either.
        Assert.Equal("[fb] app event fb_mobile_add_to_cart value=1 fb_currency=", FbLines().Last());
        Assert.DoesNotContain(FbLines(), l => l.Contains("purchase"));
    }

    [Fact]
    public async Task PostSendsJsonAndReturnsTheTypedAnswer()
    {
        List<string> got = new List<string>();
        List<string> errors = new List<string>();
        HttpListener server = Serve(200, "{\"name\":\"rosa\",\"points\":42}", got, out string url);
        try
        {
            Score score = await Post<Score>(url + "score", "{\"level\":3}", errors);
            Assert.Equal("rosa", score.name);
            Assert.Equal(42, score.points);
            // Each recorded line is method, path, content type and body, as written by Serve.
            Assert.Equal(new[] { "POST /score application/json {\"level\":3}" }, got);
            Assert.Empty(errors);
        }
        finally
        {
            server.Close();
        }
    }

    [Fact]
    public async Task FailedRequestCallsTheErrorCallbackAndReturnsTheDefault()
    {
        List<string> got = new List<string>();
        List<string> errors = new List<string>();
        HttpListener server = Serve(500, "{\"name\":\"x\"}", got, out string url);
        try
        {
            Assert.Null(await Post<Score>(url + "fail", "{}", errors));
            // The server saw exactly one request, so a 500 answer is not retried.
            Assert.Single(got);
        }
        finally
        {
            server.Close();
        }
        // Nothing listens on a port that FreePort has released, so the connection fails and int's
        // default of 0 comes back.
        Assert.Equal(0, await Post<int>("http://127.0.0.1:" + FreePort() + "/", "{}", errors));
        Assert.Equal(new[] { "request error!", "request error!" }, errors);
    }

    [Fact]
    public void NativeAppInfoAnswersFromTheBridgeSettings()
    {
        try
        {
            Environment.SetEnvironmentVariable("GAME_TEST_USER_ID", "https://test.local/u/7");
            Environment.SetEnvironmentVariable("GAME_ENABLE_LOG", "1");
            Assert.Equal("https://test.local/u/7", NativeAppInfo.GetTestUrl());
            Assert.True(NativeAppInfo.GetEnableUnityLog());
            Environment.SetEnvironmentVariable("GAME_TEST_USER_ID", null);
            Environment.SetEnvironmentVariable("GAME_ENABLE_LOG", "0");
            // An unset variable gives an empty string, not null.
            Assert.Equal(string.Empty, NativeAppInfo.GetTestUrl());
            Assert.False(NativeAppInfo.GetEnableUnityLog());
        }
        finally
        {
            Environment.SetEnvironmentVariable("GAME_TEST_USER_ID", null);
            Environment.SetEnvironmentVariable("GAME_ENABLE_LOG", null);
        }
    }

    private void ToLobby()
    {
        LaunchToStart();
        Tap("BTN_GameStart");
        // Five taps on Next get past the intro pages before the lobby.
        for (int page = 0; page < 5; page++)
        {
            Tap("BTN_Next");
        }
        Wait(1f);
    }

    private string ToLevelFruit()
    {
        ToLobby();
        Tap("BTN_Play");
        Wait(2f);
        // Each shown line begins with a node path followed by a space; this takes the first sprite
        // on a shelf item and throws if there is none.
        return Show().Where(l => l.Contains(" [sprite]")).Select(l => l.Split(' ')[0]).First(p => p.Contains("ShelfBG/Content/Shelf_") && p.Contains("/NODE_Items/item"));
    }

    private List<string> FbLines() => Printed.Where(l => l.StartsWith("[fb] ", StringComparison.Ordinal)).ToList();

    /// <summary>
    /// Takes the first vertex of each four-vertex glyph quad; integer division ignores a trailing
    /// partial quad.
    /// </summary>
    private static List<float> Bottoms(TMP_Text label) => Enumerable.Range(0, label.ShownVertices.Count / 4).Select(i => label.ShownVertices[i * 4].y).ToList();

    /// <summary>
    /// Needs more than two glyphs and a height spread above one unit, so a flat or nearly flat
    /// label fails.
    /// </summary>
    private static bool Bent(TMP_Text label) => Bottoms(label).Count > 2 && Bottoms(label).Max() - Bottoms(label).Min() > 1f;

    private static float Width(Image image) => image.MeshStream.Max(v => v.position.x) - image.MeshStream.Min(v => v.position.x);

    /// <summary>
    /// Rect units per sprite pixel; used to turn a glow radius in sprite pixels into mesh width.
    /// </summary>
    private static float Scale(Image image) => image.rectTransform.rect.width / image.sprite.rect.width;

    private static int FreePort()
    {
        // Port 0 lets the system pick an unused port, which is read back and released for the
        // caller.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static HttpListener Serve(int status, string answer, List<string> got, out string url)
    {
        url = "http://127.0.0.1:" + FreePort() + "/";
        HttpListener server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // Not awaited. The task serves exactly one request, and `got` is filled before the
        // response is written, so it is already set when Post returns.
        Task.Run(async () =>
        {
            HttpListenerContext context = await server.GetContextAsync();
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
            {
                got.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + context.Request.ContentType + " " + reader.ReadToEnd());
            }
            byte[] body = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });
        return server;
    }

    private static async Task<T> Post<T>(string url, string body, List<string> errors)
    {
        Task<T> call = Task.Run(async () => await Https.POST<T>(url, body, errors.Add));
        // WaitAsync makes a request that never answers fail the test with a timeout after ten
        // seconds instead of hanging it.
        return await call.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
