using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ChatGptNpc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

public class ChatGptTests : StandInTest
{
    /// <summary>
    /// Every piece onResponseSuccess delivers, in order; a piece that is just "\n" closes one
    /// answer, as the first test's H, i, \n shows.
    /// </summary>
    private readonly List<string> chunks = new List<string>();
    private readonly ChatGptHandler handler;

    public ChatGptTests()
    {
        handler = ChatGptHandler.Instance;
        scene.npc.MuteBot();
        handler.onResponseSuccess += chunks.Add;
    }

    /// <summary>
    /// Counting the earlier "\n" pieces first makes the wait end on this question's answer, not on
    /// one already received; the assert fails after 10 seconds without it.
    /// </summary>
    private void Answer(string question, bool newConversation, ChatGptContextInfo context)
    {
        var answers = chunks.Count(chunk => chunk == "\n");
        handler.SendQuestion(question, newConversation, context, new[] { "Bob" });
        Assert.True(Player.Run(() => chunks.Count(chunk => chunk == "\n") > answers, 10));
    }

    [Fact]
    public async Task HandlerSendsPayloadFromUrlWithVariablesHistoryAndQuestion()
    {
        // A chat service that keeps each request and answers "Hi" in two chunks, and serves a payload.
        var requests = new List<JObject>();
        await using var app = WebApplication.Create();
        app.Urls.Add("http://127.0.0.1:0");
        app.MapGet("/payload", () => "{\"model\":\"m\",\"messages\":[{\"role\":\"system\",\"content\":\"I am {npc}.\"}]}");
        app.MapPost("/v1/chat/completions", async (HttpContext http) =>
        {
            requests.Add(await CloudStandIn.Body(http));
            return "data: {\"choices\":[{\"delta\":{\"content\":\"H\"}}]}\n\ndata: {\"choices\":[{\"delta\":{\"content\":\"i\"}}]}\n\ndata: [DONE]\n\n";
        });
        await app.StartAsync();
        Environment.SetEnvironmentVariable("STANDIN_API_URL", app.Urls.First());
        var context = scene.context;
        context.urlPayload = "https://payloads.example/payload";
        context.Variables = new[] { "npc" };
        context.maxPayloadMessageHistory = 2;
        try
        {
            foreach (var question in new[] { "Q1", "Q2", "Q3" })
                Answer(question, false, context);
            Answer("Q4", true, context);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STANDIN_API_URL", CloudUrl);
        }
        string Messages(JObject request) => string.Join("|", request["messages"].Select(m => m["role"] + ":" + m["content"]));
        Assert.Equal(new[] { "H", "i", "\n" }, chunks.Take(3));
        // With a history of 2, the third request keeps only the last question and answer: Q1 and
        // its Hi are dropped, leaving Q2, Hi, then the new Q3.
        Assert.Equal("system:I am Bob.|user:Q2|assistant:Hi|user:Q3", Messages(requests[2]));
        // Starting a new conversation drops all history, so only the system message and Q4 remain.
        Assert.Equal("system:I am Bob.|user:Q4", Messages(requests[3]));
        Assert.Equal("m", (string)requests[0]["model"]);
    }

    [Fact]
    public void HandlerReportsAFailedRequestAndStopsOnStopAnswer()
    {
        var errors = new List<string>();
        Player.Set(handler, "apiKey", "");
        handler.onResponseError += errors.Add;
        handler.SendQuestion("Hello", false, null, null);
        Assert.True(Player.Run(() => errors.Count > 0, 10));
        Assert.Contains("401", errors[0]);

        var fired = false;
        scene.context.AddResponseAction("ten", () => fired = true);
        Player.Set(handler, "apiKey", "key");
        handler.SendQuestion("One two three four five six seven eight nine ten", false, null, null);
        Assert.True(Player.Run(() => chunks.Count > 0, 10));
        handler.StopAnswer();
        var received = chunks.Count;
        Player.Run(() => false, 1);
        // After StopAnswer no more pieces arrive, "ten" is never seen so its action never fires,
        // and no second error is reported.
        Assert.Equal((received, false, 1), (chunks.Count, fired, errors.Count));
    }

    [Fact]
    public void ResponseActionsFireWhenTheAnswerHoldsTheirKeyword()
    {
        var context = scene.context;
        int waves = 0, removed = 0;
        UnityAction removedAction = () => removed++;
        context.AddResponseAction("wave", () => waves++);
        context.AddResponseAction("wave", removedAction);
        context.AddResponseAction("bow", () => removed++);
        context.RemoveResponseAction("wave", removedAction);
        context.RemoveResponseKeyword("bow");
        // Of the three actions added, only the first "wave" one is left after the two removals.
        Assert.Single(context.ResponseActions);
        Assert.False(context.ResponseActionExists("bow"));

        Answer("Please wave and bow.", false, context);
        Assert.Equal((1, 0), (waves, removed));
    }

    [Fact]
    public void ElevenLabsTurnsTextIntoAClip()
    {
        var tts = ElevenlabsTts.Instance;
        AudioClip clip = null;
        tts.AudioReceived.AddListener(received => clip = received);
        tts.GetAudio("Hello there.", "voice", new ElevenlabsTts.VoiceSettings());
        Assert.True(Player.Run(() => clip != null, 10));
        Assert.Equal(22050, clip.frequency);
        Assert.InRange(clip.length, 0.5f, 3f);
    }
}
