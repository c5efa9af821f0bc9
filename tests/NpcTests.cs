/*
 * Checks the NPC end to end in the scene it inherits: hearing speech, streaming an answer,
 * speaking it with ElevenLabs or Google, muting, stopping, cutting phrases and failed requests.
 * Each test changes components through public members or Player.Set. It then runs frames with
 * Player.Run or scene.Speak until a condition holds or time runs out, and checks the texts and the
 * clips played.
 */
using System.Collections.Generic;
using System.Linq;
using ChatGptNpc;
using FrostweepGames.Plugins.GoogleCloud.TextToSpeech;
using UnityEngine;
using Xunit;

public class NpcTests : StandInTest
{
    class Options : ChatGptBotImplementOptions { }

    [Fact]
    public void TalkingToTheNpcSpeaksItsAnswer()
    {
        scene.npc.StartRecording();
        scene.npc.StopRecording();
        var clips = scene.Speak();
        Assert.Contains("weather", scene.heard.text);
        // The answer is expected to be the heard text plus the "\n" that ChatGptHandler sends
        // after a complete answer.
        Assert.Equal(scene.heard.text + "\n", scene.answer.text);
        Assert.Single(clips);
        Assert.Equal((1, 1), (scene.npc.started, scene.npc.ended));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ElevenLabsSpeaksWhenChosenOrWhenGoogleIsMissing(bool google)
    {
        // With true, ElevenLabs is chosen while Google is present; with false, the NPC's
        // googleAPIsTts field is cleared, so ElevenLabs is the fallback.
        if (google)
            scene.npc.InitChatBotNpc(new Options { TtsSystem = ChatBotNpc.TtsSystem.ElevenLabsAPI, ElevenLabsVoiceId = "voice" });
        else
            Player.Set(scene.npc, "googleAPIsTts", null);
        var received = new List<AudioClip>();
        ElevenlabsTts.Instance.AudioReceived.AddListener(received.Add);
        ChatGptHandler.Instance.SendQuestion("Hello there. How are you?", false, null, null);
        Assert.Equal(received, scene.Speak());
        // Two clips are expected for this two-sentence question, and each one ElevenLabs delivered
        // must be one that played.
        Assert.Equal(2, received.Count);
    }

    [Fact]
    public void GoogleSpeaksWhenElevenLabsIsChosenButMissing()
    {
        Player.Set(scene.npc, "ttsSystemFirstChoice", ChatBotNpc.TtsSystem.ElevenLabsAPI);
        // Instance has a private setter, so reflection clears it to make ElevenLabs missing.
        typeof(ElevenlabsTts).GetProperty("Instance").SetValue(null, null);
        ChatGptHandler.Instance.SendQuestion("Hello there. How are you?", false, null, null);
        Assert.Equal(2, scene.Speak().Count);
    }

    [Fact]
    public void AFailedGoogleSynthesisDoesNotStopTheQueue()
    {
        Player.Set(GCTextToSpeech.Instance, "apiKey", "");
        ChatGptHandler.Instance.SendQuestion("Hello there. How are you?", false, null, null);
        // With an empty Google key no clip plays; the second question shows the queue still speaks
        // once the key is back.
        Assert.Empty(scene.Speak());
        Player.Set(GCTextToSpeech.Instance, "apiKey", "stand-in");
        ChatGptHandler.Instance.SendQuestion("Hello.", false, null, null);
        Assert.Single(scene.Speak());
    }

    [Fact]
    public void MutedNpcSaysNothingAndStopAnswerClearsTheAnswer()
    {
        var source = scene.npc.GetComponent<AudioSource>();
        scene.npc.MuteBot();
        ChatGptHandler.Instance.SendQuestion("Hello there.", false, null, null);
        // Player.Run returning false means the condition never held within the time given.
        Assert.False(Player.Run(() => source.isPlaying, 2));
        Assert.EndsWith("\n", scene.answer.text);

        scene.npc.MuteBot();
        scene.npc.UnmuteBot();
        ChatGptHandler.Instance.SendQuestion("One two three four five six seven eight nine ten.", false, null, null);
        Assert.True(Player.Run(() => scene.answer.text.Contains("One"), 10));
        scene.npc.StopAnswer();
        // For 1.5 after StopAnswer, nothing may play and the answer text must stay empty.
        Assert.False(Player.Run(() => source.isPlaying || scene.answer.text != "", 1.5));
    }

    [Fact]
    public void CutPhrasesShortensTheFirstPhraseAndBracketsAreNotSpoken()
    {
        Player.Set(scene.npc, "cutPhrases", 2);
        scene.npc.MuteBot();
        ChatGptHandler.Instance.SendQuestion("one two three four five.", false, null, null);
        Player.Run(() => scene.answer.text.EndsWith("\n"), 10);
        // With cutPhrases set to 2, the first phrase is split after two words: "one two", then "
        // three four five.".
        Assert.Equal(new[] { "one two", " three four five." }, scene.npc.Queue);

        scene.npc.MuteBot();
        scene.npc.UnmuteBot();
        ChatGptHandler.Instance.SendQuestion("[wave]", false, null, null);
        Assert.Empty(scene.Speak());
        // The bracketed text is shown but not spoken.
        Assert.Equal("[wave]\n", scene.answer.text);
    }

    [Fact]
    public void SpeechToTextGivesTheHeardTextOrNullOnFailure()
    {
        var stt = ElevenlabsStt.Instance;
        var results = new List<string>();
        stt.FinalResultDetectedEvent += results.Add;
        // The valid key should yield the heard text and the empty one a null result; the loop
        // waits for one result, then for two.
        foreach (var key in new[] { "key", "" })
        {
            Player.Set(stt, "apiKey", key);
            stt.SetMicrophoneDevice(stt.GetMicrophoneDevices().Single());
            stt.StartStreamingRecognition(null);
            if (key != "")
                Microphone.End(stt.microphoneDevice); // the 20 s clip is full, so the microphone has stopped
            stt.StopRecording();
            Player.Run(() => results.Count == (key == "" ? 2 : 1), 30);
        }
        Assert.Contains("weather", results[0]);
        Assert.Null(results[1]);
    }

    [Fact]
    public void NpcIgnoresAFailedSpeechToTextRequest()
    {
        Player.Set(ElevenlabsStt.Instance, "apiKey", "");
        scene.npc.StartRecording();
        scene.npc.StopRecording();
        Assert.True(Player.Run(() => scene.npc.ended == 1, 10));
        // Once recording has ended, both texts must stay empty for 0.5.
        Assert.False(Player.Run(() => scene.heard.text != "" || scene.answer.text != "", 0.5));
    }
}
