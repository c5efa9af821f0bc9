using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ChatGptNpc;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test plays the example's scene on the cloud stand-in; the microphone hears a question.</summary>
public abstract class StandInTest : IDisposable
{
    protected static readonly string CloudUrl = CloudStandIn.Start().Result;
    protected readonly NpcScene<TestNpc> scene = new NpcScene<TestNpc>();

    static StandInTest()
    {
        var question = Path.Combine(Path.GetTempPath(), "question.wav");
        // Waits for espeak-ng to exit so the WAV exists before its path is published as the
        // microphone input.
        Process.Start("espeak-ng", new[] { "-v", "en-us", "-s", "140", "-w", question, "What is the weather like today" }).WaitForExit();
        Environment.SetEnvironmentVariable("STANDIN_MICROPHONE", question);
        Environment.SetEnvironmentVariable("STANDIN_API_URL", CloudUrl);
    }

    public void Dispose()
    {
        scene.objects.ForEach(UnityEngine.Object.Destroy);
        // Plays one more second after the destroy calls so they take effect before the next test.
        Player.Run(() => true, 1);
    }

    public class TestNpc : ChatBotNpc
    {
        public int started, ended;
        public List<string> Queue => speechQueue;
        protected override void SpeechRecognitionStarted() => started++;
        protected override void SpeechRecognitionEnded() => ended++;
    }
}
