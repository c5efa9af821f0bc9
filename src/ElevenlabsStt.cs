/*
 * Records microphone audio, encodes it as 16-bit PCM WAV in memory and posts it to a
 * speech-to-text web endpoint, reporting the transcript through events. StartStreamingRecognition
 * opens a non-looping clip and StopRecording ends it, converts it through SavWav, sends it through
 * DoRequest and raises the final-result or failure event. The two calls must come in that order,
 * because StopRecording returns at once when no clip is open. The selected device, the open clip
 * and the config chosen at start are shared between these calls.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using System.Text;
using UnityEngine.Networking;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;

public class ElevenlabsStt : MonoBehaviour
{
    /// <summary>
    /// Sent as the xi-api-key header on every request.
    /// </summary>
    [SerializeField] private string apiKey;
    public SpeechToTextConf config;
    /// <summary>
    /// Null until SetMicrophoneDevice runs, which Unity's Microphone treats as the default device.
    /// </summary>
    public string microphoneDevice { get; private set; }
    /// <summary>
    /// Each Awake overwrites this, so with several instances the last one to wake is the one
    /// returned.
    /// </summary>
    public static ElevenlabsStt Instance { get; private set; }
    private AudioClip clip;
    private SpeechToTextConf activeConfig;

    public event Action StreamingRecognitionStartedEvent;
    public event Action StreamingRecognitionEndedEvent;
    public event Action<string> StreamingRecognitionFailedEvent;
    public event Action<string> FinalResultDetectedEvent;

    void Awake()
    {
        Instance = this;
    }

    public void StartStreamingRecognition(SpeechToTextConf config)
    {
        StreamingRecognitionStartedEvent?.Invoke();
        activeConfig = config;
        // Non-looping, 20 seconds at 44100 Hz: at most 882000 samples per channel, and recording
        // stops on its own at the limit.
        clip = Microphone.Start(microphoneDevice, false, 20, 44100);
    }

    public async void StopRecording()
    {
        if (clip == null) return;

        Microphone.End(microphoneDevice);

        try
        {
            var wav = SavWav.GetWav(clip, out var length, true);
            // Cleared before the await so a second StopRecording during the request returns early
            // instead of resending.
            clip = null;
            // Falls back to the inspector config when StopRecording runs without a prior
            // StartStreamingRecognition call setting one.
            if (activeConfig == null)
            {
                activeConfig = config;
            }
            // A failed request yields null, which is still passed to FinalResultDetectedEvent;
            // exceptions from encoding or parsing go to the failure event instead.
            string response = await DoRequest(activeConfig, wav);
            FinalResultDetectedEvent?.Invoke(response);
        }
        catch (Exception e)
        {
            StreamingRecognitionFailedEvent?.Invoke(e.ToString());
        }

        // Raised after both success and failure, but not when no recording was started.
        StreamingRecognitionEndedEvent?.Invoke();
    }

    [Serializable]
    public class SpeechToTextConf
    {
        // [ISO 639-1]: https://en.wikipedia.org/wiki/ISO_639-1
        public string languageCode;
        public string model_id = "scribe_v1";
        public bool tag_audio_events;
    }

    private const string APIUrl = "https://api.elevenlabs.io/v1/speech-to-text";


    public void SetMicrophoneDevice(string deviceName)
    {
        // The device cannot change while the current device is recording, so an active clip is
        // always stopped on the device it started on.
        if (!Microphone.IsRecording(microphoneDevice))
        {
            microphoneDevice = deviceName;
        }
    }

    public string[] GetMicrophoneDevices()
    {
        return Microphone.devices;
    }

    /// <summary>
    /// Sends a multipart form with the model, language code, audio-event flag and WAV bytes. It
    /// returns the "text" field of the JSON reply, or null on a transport or HTTP failure or when
    /// that field is absent.
    /// </summary>
    public async Task<string> DoRequest(SpeechToTextConf data, byte[] file)
    {
        WWWForm formData = new WWWForm();

        formData.AddField("model_id", data.model_id);
        formData.AddField("language_code", data.languageCode);
        // bool.ToString gives "True" or "False".
        formData.AddField("tag_audio_events", data.tag_audio_events.ToString());
        formData.AddBinaryData("file", file);

        using var request = UnityWebRequest.Post(APIUrl, formData);
            request.SetRequestHeader("xi-api-key", apiKey);
            request.method = "POST";
            await request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.Log(request.error);
                return null;
            }

            // Deserializing into a generic dictionary only reads the top-level "text" key; any
            // other fields are ignored.
            var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(request.downloadHandler.text);
            if (dict != null && dict.TryGetValue("text", out var text))
            {
                return text.ToString();
            }

            return null;

    }

    public static class SavWav
    {
        const uint HeaderSize = 44;  // wave file always have 44 header size
        const float RescaleFactor = 32767; // to convert float to Int16

        public static void Save(string filename, AudioClip clip, bool trim = false)
        {
            // The extension check ignores case, so "a.WAV" is kept as is while "a" becomes
            // "a.wav".
            if (!filename.ToLower().EndsWith(".wav")) filename += ".wav";

            var filePath = Path.Combine(Application.persistentDataPath, filename);

            // Make sure directory exists if user is saving to sub dir.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            using var fileStream = new FileStream(filePath, FileMode.Create);
            using var writer = new BinaryWriter(fileStream);
            var wav = GetWav(clip, out var length, trim);
            // Writes only length bytes, the header plus the kept samples, so the unused tail of a
            // trimmed buffer is not saved.
            writer.Write(wav, 0, (int)length);
        }
        
        public static byte[] GetWav(AudioClip clip, out uint length, bool trim = false)
        {
            // Samples are written first because the header needs the final byte length and the
            // kept sample count.
            var buffer = ConvertAndWrite(clip, out length, out var samplesAfterTrimming, trim);
            WriteHeader(buffer, clip, length, samplesAfterTrimming);
            return buffer;
        }

        /// <param name="clip">The clip to convert to wav</param>
        /// <param name="length">How many bytes the written data is.</param>
        /// <param name="samplesAfterTrimming">How many samples there are after trimming.</param>
        /// <param name="trim">Should the audio be trimmed from the start and end?</param>
        static byte[] ConvertAndWrite(AudioClip clip, out uint length, out uint samplesAfterTrimming, bool trim)
        {
            // Interleaved samples across all channels, so a 2-channel clip of 1000 frames gives
            // 2000 floats.
            var samples = new float[clip.samples * clip.channels];

            clip.GetData(samples, 0);
            var samplesCount = samples.Length;
            var startTrim = 0;
            var endTrim = samplesCount - 1;

            // Trimming drops leading and trailing samples that round to zero as 16-bit values. A
            // fully silent clip finds no non-zero sample, keeps startTrim 0 and endTrim at the
            // last index, and so is kept whole.
            if (trim)
            {
                for (var i = 0; i < samplesCount; i++)
                {
                    // A float is scaled to a short and truncated, so 0.5 becomes 16383 and
                    // anything under 1/32767 in magnitude counts as silence.
                    if ((short)(samples[i] * RescaleFactor) != 0)
                    {
                        startTrim = i;
                        break;
                    }
                }

                for (var i = samplesCount - 1; i >= 0; i--)
                {
                    if ((short)(samples[i] * RescaleFactor) != 0)
                    {
                        endTrim = i;
                        break;
                    }
                }
            }
        
            // Sized for every sample, so after trimming the buffer's end stays zero and length,
            // not buffer.Length, marks the real data.
            var buffer = new byte[samplesCount * 2 + HeaderSize];
            var offset = HeaderSize; /* Skip wav header */

            for (var i = startTrim; i <= endTrim; i++)
            {
                var shortValue = (short)(samples[i] * RescaleFactor);
                buffer[offset++] = (byte)shortValue;
                buffer[offset++] = (byte)(shortValue >> 8);
            }

            // Example: 1000 kept samples give 44 + 2000 = 2044.
            length = offset;
            samplesAfterTrimming = (uint)((endTrim - startTrim) + 1);

            return buffer;
        }

        /// <summary>
        /// Copies the bytes in order and advances offset past them, so consecutive calls lay the
        /// header fields end to end.
        /// </summary>
        static void AddDataToBuffer(byte[] buffer, ref uint offset, byte[] addBytes)
        {
            foreach (var value in addBytes) buffer[offset++] = value;
        }

        static void WriteHeader(byte[] stream, AudioClip clip, uint length, uint samples)
        {
            var hz = clip.frequency;
            var channels = (ushort)clip.channels;

            /* Start writing header data to stream buffer */
            var offset = 0u;

            var riff = Encoding.UTF8.GetBytes("RIFF");
            AddDataToBuffer(stream, ref offset, riff);

            // The RIFF size excludes the 8 bytes of the "RIFF" tag and this field: 2044 total
            // bytes give 2036.
            var chunkSize = BitConverter.GetBytes(length - 8);
            AddDataToBuffer(stream, ref offset, chunkSize);

            var wave = Encoding.UTF8.GetBytes("WAVE");
            AddDataToBuffer(stream, ref offset, wave);

            var fmt = Encoding.UTF8.GetBytes("fmt ");
            AddDataToBuffer(stream, ref offset, fmt);

            // The format chunk body is 16 bytes, and format code 1 marks uncompressed PCM.
            var subchunk1 = BitConverter.GetBytes(16);
            AddDataToBuffer(stream, ref offset, subchunk1);

            var audioFormat = BitConverter.GetBytes((ushort)1);
            AddDataToBuffer(stream, ref offset, audioFormat);

            var numChannels = BitConverter.GetBytes(channels);
            AddDataToBuffer(stream, ref offset, numChannels);

            var sampleRate = BitConverter.GetBytes(hz);
            AddDataToBuffer(stream, ref offset, sampleRate);

            // Bytes per second at 16 bits per sample: mono at 44100 Hz gives 88200, stereo 176400.
            var byteRate = BitConverter.GetBytes(hz * channels * 2);
            AddDataToBuffer(stream, ref offset, byteRate);

            var blockAlign = (ushort)(channels * 2);
            AddDataToBuffer(stream, ref offset, BitConverter.GetBytes(blockAlign));


            var bps = BitConverter.GetBytes((ushort)16);
            AddDataToBuffer(stream, ref offset, bps);

            var datastring = Encoding.UTF8.GetBytes("data");
            AddDataToBuffer(stream, ref offset, datastring);

            // Data size in bytes is two per kept sample, matching the bytes ConvertAndWrite wrote
            // after the header.
            var subchunk2 = BitConverter.GetBytes(samples * 2);
            AddDataToBuffer(stream, ref offset, subchunk2);
        }
    }
}
