/*
 * Turns text into speech through the ElevenLabs text-to-speech endpoint and delivers it as an
 * AudioClip. GetAudio posts the text, model and voice settings for one voice, decodes the raw PCM
 * that comes back and raises AudioReceived. A failed request is only logged, so listeners get
 * nothing.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

public class ElevenlabsTts : MonoBehaviour
{
    [SerializeField] private string apiKey;
    public static ElevenlabsTts Instance { get; private set; }
    public UnityEvent<AudioClip> AudioReceived = new UnityEvent<AudioClip>();

    private const string APIUrl = "https://api.elevenlabs.io/v1/text-to-speech/";
    private const string ModelId = "eleven_multilingual_v2";
    /// <summary>
    /// Sets both the requested output format and the clip's rate; if the two differed, the speech
    /// would play at the wrong speed and pitch.
    /// </summary>
    private const int SampleRate = 22050;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Asks for raw 16-bit little-endian mono PCM and hands it to AudioReceived as a clip.
    /// </summary>
    public async void GetAudio(string text, string voiceId, VoiceSettings settings)
    {
        var body = JsonConvert.SerializeObject(new { text, model_id = ModelId, voice_settings = settings });
        using var request = UnityWebRequest.Post(APIUrl + voiceId + "?output_format=pcm_" + SampleRate, body, "application/json");
        request.SetRequestHeader("xi-api-key", apiKey);
        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(request.error);
            return;
        }

        var pcm = request.downloadHandler.data;
        var samples = new float[pcm.Length / 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // Scales 16-bit samples to about -1..1: 16384 gives 0.5 and -32768 gives -1. An odd
            // last byte is dropped by pcm.Length / 2.
            samples[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
        }

        var clip = AudioClip.Create("ElevenLabs", samples.Length, 1, SampleRate, false);
        clip.SetData(samples, 0);
        AudioReceived.Invoke(clip);
    }

    [Serializable]
    public class VoiceSettings
    {
        public float stability = 0.5f;
        public float similarity_boost = 0.75f;
    }
}
