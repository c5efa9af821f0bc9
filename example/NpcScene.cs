// The scene a game would build, and the frame loop played until the NPC has spoken.
using System.Collections.Generic;
using ChatGptNpc;
using FrostweepGames.Plugins.GoogleCloud.TextToSpeech;
using TMPro;
using UnityEngine;

/// <summary>
/// Creates all its objects in the constructor and keeps them, in creation order, in objects; TNpc
/// lets a caller put any ChatBotNpc subclass on the Npc object.
/// </summary>
public class NpcScene<TNpc> where TNpc : ChatBotNpc, new()
{
    public readonly List<GameObject> objects = new List<GameObject>();
    /// <summary>
    /// With no starting messages, a request sent from this context holds only recent history and
    /// the question, unless a urlPayload replaces it.
    /// </summary>
    public readonly ChatGptContextInfo context = ScriptableObject.CreateInstance<ChatGptContextInfo>();
    public readonly TMP_Text heard, answer;
    public readonly TNpc npc;
    public readonly ParticleSystem flames;
    public readonly GameObject decal;

    /// <summary>Builds the scene with the stand-in's keys, runs its first frame and unmutes the NPC.</summary>
    public NpcScene()
    {
        var services = Add("Services");
        var stt = services.AddComponent<ElevenlabsStt>();
        stt.config = new ElevenlabsStt.SpeechToTextConf { languageCode = "en" };
        Player.Set(stt, "apiKey", "stand-in");
        Player.Set(services.AddComponent<GCTextToSpeech>(), "apiKey", "stand-in");
        Player.Set(services.AddComponent<ElevenlabsTts>(), "apiKey", "stand-in");

        context.Init("Npc", new List<ChatGptResponseAction>(), new string[0]);
        context.localPayload = new ChatGptPayload { model = "gpt-4o-mini", messages = new List<ChatGptPayload.Message>() };
        var npcObject = Add("Npc");
        var handler = npcObject.AddComponent<ChatGptHandler>();
        Player.Set(handler, "apiKey", "stand-in");
        // SendQuestion falls back to this context when given null, as the tests do.
        Player.Set(handler, "contextInfo", context);
        heard = npcObject.AddComponent<TMP_Text>();
        answer = npcObject.AddComponent<TMP_Text>();
        npc = npcObject.AddComponent<TNpc>();
        Player.Set(npc, "speechResultText", heard);
        Player.Set(npc, "totalText", answer);
        Player.Set(npc, "ttsLanguageCode", "en-US");
        Player.Set(npc, "elevenLabsVoiceId", "stand-in");

        // Hit queues a hose particle hitting the flames for a coming frame; flames.isPlaying then
        // shows whether the fire went out.
        var fire = Add("Fire");
        flames = fire.AddComponent<ParticleSystem>();
        fire.AddComponent<ExtinguishableFire>();
        var hose = Add("Hose");
        hose.AddComponent<ParticleSystem>().Hit(flames);
        hose.AddComponent<ParticleCollision>();
        decal = Add("Decal");
        decal.AddComponent<DecalDestroyer>().lifeTime = 1;

        Player.Run(() => true, 1);
        npc.UnmuteBot();
    }

    private GameObject Add(string name)
    {
        objects.Add(new GameObject(name));
        return objects[^1];
    }

    /// <summary>Runs until the answer is complete and spoken; returns each clip played.</summary>
    public List<AudioClip> Speak()
    {
        var spoken = false;
        // Turns true only when the queue empties after ChatGptHandler has appended its closing
        // "\n", so a queue that runs dry between streamed chunks does not end the loop.
        npc.SpeechQueueEmpty += () => spoken = answer.text.EndsWith("\n");
        var source = npc.GetComponent<AudioSource>();
        var clips = new List<AudioClip>();
        Player.Run(() =>
        {
            // The Contains check keeps a clip from being added again on each frame it plays.
            if (source.isPlaying && !clips.Contains(source.clip))
                clips.Add(source.clip);
            return spoken;
        }, 60);
        return clips;
    }
}
