// Stand-in for a third-party Unity plugin for Google Cloud text-to-speech: the members the project calls,
// doing the plugin's work through Google's REST endpoint (v1/text:synthesize) with UnityWebRequest.
using System;
using System.Threading;
using FrostweepGames.Plugins.GoogleCloud.TextToSpeech.Enumerators;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace FrostweepGames.Plugins.GoogleCloud.TextToSpeech.Enumerators
{
    public enum SsmlVoiceGender { SSML_VOICE_GENDER_UNSPECIFIED, MALE, FEMALE, NEUTRAL }

    public enum AudioEncoding { LINEAR16 }
}

namespace FrostweepGames.Plugins.GoogleCloud.TextToSpeech
{
    public class Voice
    {
        public string[] languageCodes;
        public string name;
        public SsmlVoiceGender ssmlGender;
        public int naturalSampleRateHertz;
    }

    public class VoiceConfig
    {
        public SsmlVoiceGender gender;
        public string languageCode;
        public string name;
    }

    public class PostSynthesizeResponse
    {
        public string audioContent;
    }

    public class GCTextToSpeech : MonoBehaviour
    {
        private const string APIUrl = "https://texttospeech.googleapis.com/v1/text:synthesize?key=";
        private static long lastRequestId;

        [SerializeField] private string apiKey;

        public static GCTextToSpeech Instance { get; private set; }

        public event Action<PostSynthesizeResponse, long> SynthesizeSuccessEvent;
        public event Action<string, long> SynthesizeFailedEvent;

        void Awake()
        {
            Instance = this;
        }

        /// <summary>Returns the id that the success or failed event carries for this request.</summary>
        public long Synthesize(string content, VoiceConfig voice, bool inSsml, long requestId, double speakingRate, double pitch)
        {
            var id = Interlocked.Increment(ref lastRequestId);
            var body = new JObject
            {
                ["input"] = new JObject { [inSsml ? "ssml" : "text"] = content },
                ["voice"] = new JObject { ["languageCode"] = voice.languageCode, ["name"] = voice.name, ["ssmlGender"] = voice.gender.ToString() },
                ["audioConfig"] = new JObject { ["audioEncoding"] = "LINEAR16", ["speakingRate"] = speakingRate, ["pitch"] = pitch }
            };
            Send(body.ToString(Formatting.None), id);
            return id;
        }

        private async void Send(string body, long id)
        {
            using var request = UnityWebRequest.Post(APIUrl + apiKey, body, "application/json");
            await request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                SynthesizeFailedEvent?.Invoke(request.error, id);
                return;
            }
            SynthesizeSuccessEvent?.Invoke(JsonConvert.DeserializeObject<PostSynthesizeResponse>(request.downloadHandler.text), id);
        }

        /// <summary>LINEAR16 answers are base64 WAV files.</summary>
        public AudioClip GetAudioClipFromBase64(string value, AudioEncoding audioEncoding) =>
            AudioClip.FromWav(Convert.FromBase64String(value), "GoogleTextToSpeech");
    }
}
