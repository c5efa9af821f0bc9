/*
 * Turns a spoken question into a spoken answer for an NPC. A final speech-to-text result from
 * ElevenlabsStt is sent to ChatGptHandler. The streamed reply tokens are appended to totalText and
 * cut into phrases, and a coroutine passes these one at a time to Google or ElevenLabs
 * text-to-speech and plays each clip on speechAudioSource. The ChatGPT callback, the synthesis
 * callbacks and the playback loop are linked through speechQueue, the in-flight flag and the
 * recorded Google request ids. The bot starts muted, so UnmuteBot must be called before anything
 * is spoken, and StopAnswer and MuteBot drop pending speech.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Text.RegularExpressions;
using FrostweepGames.Plugins.GoogleCloud.TextToSpeech;
using FrostweepGames.Plugins.GoogleCloud.TextToSpeech.Enumerators;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace ChatGptNpc
{
	[RequireComponent(typeof(ChatGptHandler))]
	[DefaultExecutionOrder(100)]
	public class ChatBotNpc : MonoBehaviour
	{
		[SerializeField] private AudioSource speechAudioSource;

		[Header("ElevenLabs SpeechToText")]
		[SerializeField] private TMP_Text speechResultText;

		[Header("ChatGpt")]
		[SerializeField] private TMP_Text totalText;

		protected ElevenlabsStt elSpeechRecognition =>
			ElevenlabsStt.Instance;

		protected ChatGptHandler chatGptHandler;

		[Header("Text to speech")]
		protected GCTextToSpeech googleAPIsTts;

		private Voice googleAPIsVoiceSettings;

		[Header("TextToSpeech")]
		[SerializeField] protected TtsSystem ttsSystemFirstChoice;

		//max tokens per playback
		[SerializeField, Tooltip(
			"Taglia le frasi se sono più lunghe di * token. Viene applicato solo alla prima frase."),
		 Range(0, 40)]
		private int cutPhrases = 0;

		[Header("Google APIs")]
		[SerializeField] private SsmlVoiceGender ttsVoiceGender;

		[SerializeField] private string ttsLanguageCode;
		[FormerlySerializedAs("ttsName")] [SerializeField] private string ttsVoiceName;

		[SerializeField, Range(0.25f, 4)] private float speakingRate = 1;

		[Header("ElevenLabsAPI")]
		[SerializeField] protected string elevenLabsVoiceId;
		[SerializeField] protected ElevenlabsTts.VoiceSettings elevenLabsVoiceSettings;

		/// <summary>
		/// Stays null until the first ChatGPT token after Start, which creates it and starts the
		/// coroutine.
		/// </summary>
		protected List<string> speechQueue;
		/// <summary>
		/// Created in Start but only started by GetChatGptResult, because the loop reads
		/// speechQueue.Count.
		/// </summary>
		private IEnumerator playSpeechQueue;

		/// <summary>
		/// Set from Synthesize until an audio callback or a matching Google failure clears it;
		/// while it is set the coroutine sends nothing.
		/// </summary>
		private bool sendingSpeechRequest = false;

		/// <summary>
		/// Offset in totalText.text where the phrase not yet queued begins.
		/// </summary>
		private int lastPhraseIndex = 0;
		/// <summary>
		/// Limits cutPhrases to the time before the first clip of an answer plays.
		/// </summary>
		private bool firstAudioPlayed = false;

		private int tokenCounter = 0;

		public event Action SpeechQueueEmpty;
		protected bool botMuted;


		public enum TtsSystem
		{
			GoogleAPI,
			ElevenLabsAPI
		}

		public enum PermissionType
		{
			Camera,
			Microphone
		}

		protected virtual void Start()
		{
			if (!GCTextToSpeech.Instance || !ElevenlabsStt.Instance)
			{
				Debug.LogError("Chat gpt bot: TextToSpeech or StreamingSpeechRecognition scripts not found");
			}

			if (!speechAudioSource)
			{
				if (TryGetComponent(typeof(AudioSource), out Component component))
				{
					speechAudioSource = (AudioSource)component;
				}
				else
				{
					speechAudioSource = gameObject.AddComponent<AudioSource>();
				}
			}

			googleAPIsVoiceSettings = new Voice
			{
				languageCodes = new[] { ttsLanguageCode },
				name = ttsVoiceName,
				ssmlGender = ttsVoiceGender
			};

			// Muting also runs ResetBotSpeech; nothing is synthesized until UnmuteBot is called.
			MuteBot();
			speechQueue = null;
			playSpeechQueue = PlaySpeechQueue();
		}

		protected virtual void OnEnable()
		{
			chatGptHandler = ChatGptHandler.Instance;
			googleAPIsTts = GCTextToSpeech.Instance;

			elSpeechRecognition.StreamingRecognitionFailedEvent +=
				SpeechRecognitionError;
			elSpeechRecognition.FinalResultDetectedEvent +=
				GetSpeechToTextResult;
			elSpeechRecognition.StreamingRecognitionStartedEvent += SpeechRecognitionStarted;
			elSpeechRecognition.StreamingRecognitionEndedEvent += SpeechRecognitionEnded;
			chatGptHandler.onResponseSuccess += GetChatGptResult;
			chatGptHandler.onResponseError += GetChatGptError;
			if (googleAPIsTts)
			{
				googleAPIsTts.SynthesizeSuccessEvent +=
					GetVoiceResultGoogleAPIs;
				// A failed Google synthesis of this component's request frees the queue for the
				// next phrase; it is not spoken by the other service.
				googleAPIsTts.SynthesizeFailedEvent += (s, l) =>
				{
					if (speechRequestIdQueue.Remove(l))
						sendingSpeechRequest = false;
				};
			}

			if (ElevenlabsTts.Instance)
			{
				// ElevenLabs clips carry no request id, so every clip this event delivers is
				// played here.
				ElevenlabsTts.Instance.AudioReceived.AddListener(
					GetVoiceResultElevenLabsAPIs);
			}
		}

		protected virtual void OnDisable()
		{
			elSpeechRecognition.StreamingRecognitionFailedEvent -=
				SpeechRecognitionError;
			elSpeechRecognition.FinalResultDetectedEvent -=
				GetSpeechToTextResult;
			elSpeechRecognition.StreamingRecognitionStartedEvent -= SpeechRecognitionStarted;
			elSpeechRecognition.StreamingRecognitionEndedEvent -= SpeechRecognitionEnded;

			chatGptHandler.onResponseSuccess -= GetChatGptResult;
			chatGptHandler.onResponseError -= GetChatGptError;

			if (googleAPIsTts)
			{
				googleAPIsTts.SynthesizeSuccessEvent -= GetVoiceResultGoogleAPIs;
			}

			if (ElevenlabsTts.Instance)
				ElevenlabsTts.Instance.AudioReceived.RemoveListener(
					GetVoiceResultElevenLabsAPIs);
		}

		public void StartRecording()
		{
			// Cancels the running answer and clears queued and playing speech, so the new question
			// starts from an empty transcript.
			StopAnswer();

			// The result is ignored, and CheckPermission always returns true.
			CheckPermission(PermissionType.Microphone);

			// Picks the first listed device only when none is set and at least one exists.
			if (string.IsNullOrEmpty(elSpeechRecognition.microphoneDevice)
			    && elSpeechRecognition.GetMicrophoneDevices().Length != 0)
			{
				elSpeechRecognition.SetMicrophoneDevice(
					elSpeechRecognition.GetMicrophoneDevices()[0]);
			}

			elSpeechRecognition.StartStreamingRecognition(elSpeechRecognition
				.config);
		}

		public void StopRecording()
		{
			elSpeechRecognition.StopRecording();
		}

		protected virtual void SpeechRecognitionStarted()
		{
		}

		protected virtual void SpeechRecognitionEnded()
		{
		}

		void Update() { }

		private void SpeechRecognitionError(string error) { }

		private void GetSpeechToTextResult(string finalResult)
		{
			// A null or whitespace-only result sends no question.
			if (string.IsNullOrEmpty(finalResult?.Trim()))
				return;

			if (speechResultText)
			{
				speechResultText.text = finalResult; //Display the converted speech text
			}

			chatGptHandler.SendQuestion(finalResult, false, null, null);
		}

		private void GetChatGptResult(string result)
		{
			if (string.IsNullOrEmpty(result))
				return;

			if (speechQueue == null)
			{
				StopCoroutine(playSpeechQueue);
				speechQueue = new List<string>();
				speechAudioSource.clip = null;
				StartCoroutine(playSpeechQueue);
			}

			if (!firstAudioPlayed)
				tokenCounter++;

			// A sentence ends when the token holds a newline or ". ", or opens with a space after
			// text ending in ".". The queued phrase is the text since lastPhraseIndex, taken
			// before this token is appended. With "Hi there." and the token " How", "Hi there." is
			// queued, the index moves to 9, and " How" starts the next phrase.
			if (result.Contains("\n") || result.Contains(". ") ||
			    (result.StartsWith(" ") && totalText.text.EndsWith(".")))
			{
				var phrase = totalText.text.Substring(lastPhraseIndex);
				lastPhraseIndex += phrase.Length;
				AddTextToQueue(phrase);
			}
			else if (!firstAudioPlayed && cutPhrases > 0 &&
			         tokenCounter > cutPhrases)
			{
				// The cut is made only at a word boundary. With cutPhrases 3, a fourth token "
				// world" queues the text so far and resets the counter, and a token "is " is
				// included in the cut. A token with no edge space waits for the next token.
				if (result.StartsWith(" ") || result.EndsWith(" "))
				{
					var phrase = totalText.text.Substring(lastPhraseIndex);
					if (result.EndsWith(" "))
						phrase += result;
					// Advancing by the included length keeps lastPhraseIndex at the end of
					// totalText once the token is appended below.
					lastPhraseIndex += phrase.Length;
					AddTextToQueue(phrase);
					tokenCounter = 0;
				}
			}

			// The token is appended after the split, so unless it was included above it opens the
			// next phrase.
			if (totalText)
				totalText.text +=
					result; //Display the request content
		}

		private void AddTextToQueue(string text)
		{
			// An empty slice, such as a break token right after a reset, is not queued.
			if (string.IsNullOrEmpty(text))
				return;

			speechQueue.Add(text);
		}

		private void GetChatGptError(string result) { }

		/// <summary>
		/// Exactly one request is in flight: sendingSpeechRequest blocks the queue until an audio
		/// or failure callback clears it.
		/// </summary>
		private void Synthesize(string text)
		{
			// Set before the call, so the queue stays blocked while the fallback path in the catch
			// runs.
			sendingSpeechRequest = true;
			try
			{
				if (ttsSystemFirstChoice == TtsSystem.GoogleAPI)
				{
					// The returned id is recorded so that the success and failure handlers act
					// only on requests made here.
					speechRequestIdQueue.Add(googleAPIsTts.Synthesize(text,
						new VoiceConfig
						{
							gender = googleAPIsVoiceSettings.ssmlGender,
							languageCode = googleAPIsVoiceSettings.languageCodes[0],
							name = googleAPIsVoiceSettings.name
						}, inSsml: false, requestId: 0, speakingRate: speakingRate,
						pitch: googleAPIsVoiceSettings.naturalSampleRateHertz));
				}
				else
				{
					ElevenlabsTts.Instance.GetAudio(text, elevenLabsVoiceId, elevenLabsVoiceSettings);
				}
			}
			catch
			{
				// If the chosen service throws, the other service is tried once, when its instance
				// exists.
				if (ttsSystemFirstChoice == TtsSystem.GoogleAPI)
				{
					if (ElevenlabsTts.Instance)
					{
						ElevenlabsTts.Instance.GetAudio(text, elevenLabsVoiceId,
							elevenLabsVoiceSettings);
					}
				}
				else if (googleAPIsTts)
				{
					// As SSML the text is escaped and gets a speak wrapper, and the word "its" is read
					// verbatim.
					text = "<speak>" + Regex.Replace(SecurityElement.Escape(text), @"\bits\b",
						"<say-as interpret-as=\"verbatim\">its</say-as>",
						RegexOptions.IgnoreCase) + "</speak>";
					speechRequestIdQueue.Add(googleAPIsTts.Synthesize(text,
						new VoiceConfig
						{
							gender = googleAPIsVoiceSettings.ssmlGender,
							languageCode = googleAPIsVoiceSettings.languageCodes[0],
							name = googleAPIsVoiceSettings.name
						}, inSsml: true, requestId: 0, speakingRate: speakingRate,
						pitch: googleAPIsVoiceSettings.naturalSampleRateHertz));
				}
			}
		}

		/// <summary>
		/// Every 0.5 s sends the next phrase when unmuted, idle and silent. SpeechQueueEmpty fires
		/// once per drain, after the queue is empty, the last phrase's request has finished and its
		/// playback has stopped.
		/// </summary>
		private IEnumerator PlaySpeechQueue()
		{
			var queueEmpty = false;
			while (true)
			{
				if (!botMuted && !sendingSpeechRequest &&
				    !speechAudioSource.isPlaying && speechQueue.Count > 0)
				{
					var item = speechQueue[0];
					speechQueue.RemoveAt(0);

					// Items wrapped in square brackets are removed but never spoken.
					if (!item.StartsWith("[") || !item.EndsWith("]"))
						Synthesize(item);

					// Taking an item re-arms SpeechQueueEmpty for the next drain.
					queueEmpty = false;
				}

				yield return new WaitForSeconds(0.5f);
				if (!queueEmpty)
				{
					if (speechQueue.Count == 0)
					{
						if (!speechAudioSource.isPlaying && !sendingSpeechRequest)
						{
							queueEmpty = true;
							SpeechQueueEmpty?.Invoke();
						}
					}
				}
			}
		}

		private List<long> speechRequestIdQueue = new List<long>();

		private void GetVoiceResultGoogleAPIs(PostSynthesizeResponse response, long requestId)
		{
			// Responses to Google requests not recorded by this component are ignored.
			if (!speechRequestIdQueue.Contains(requestId))
				return;

			speechAudioSource.clip =
				googleAPIsTts.GetAudioClipFromBase64(response.audioContent,
					AudioEncoding.LINEAR16);

			speechAudioSource.Play();
			// Clearing the flag lets the coroutine send the next phrase once this clip stops, and
			// setting firstAudioPlayed ends cutPhrases cutting.
			sendingSpeechRequest = false;
			firstAudioPlayed = true;

			speechRequestIdQueue.Remove(requestId);
		}

		private void GetVoiceResultElevenLabsAPIs(AudioClip response)
		{
			// Any received clip is taken as the reply to the pending request.
			speechAudioSource.clip = response;

			speechAudioSource.Play();
			sendingSpeechRequest = false;
			firstAudioPlayed = true;
		}


		public void StopAnswer()
		{
			chatGptHandler.StopAnswer();
			ResetBotSpeech();
		}

		public void MuteBot()
		{
			// Muting also drops pending speech, so after unmuting only later phrases are spoken.
			botMuted = true;
			ResetBotSpeech();
		}

		public void UnmuteBot()
		{
			// Queued phrases start going out on the coroutine's next half-second tick.
			botMuted = false;
		}

		/// <summary>
		/// Clears the queue but leaves it null until the playback coroutine has started, so that
		/// GetChatGptResult still starts it.
		/// </summary>
		private void ResetBotSpeech()
		{
			speechQueue?.Clear();
			speechAudioSource.Stop();
			firstAudioPlayed = false;
			tokenCounter = 0;
			totalText.text = null;
			lastPhraseIndex = 0;
		}

		/// <summary>
		/// The Google voice gender, language and name are copied into googleAPIsVoiceSettings in
		/// Start, so this must run before Start for them to reach Google requests. The speaking
		/// rate and ElevenLabs settings are read on each request.
		/// </summary>
		public virtual void InitChatBotNpc(ChatGptBotImplementOptions options)
		{
			ttsSystemFirstChoice = options.TtsSystem;

			ttsVoiceGender = options.ttsVoiceGender;
			ttsLanguageCode = options.TtsLanguageCode;
			ttsVoiceName = options.TtsVoiceName;
			speakingRate = options.SpeakingRate;


			elevenLabsVoiceId = options.ElevenLabsVoiceId;
			elevenLabsVoiceSettings = options.ElevenLabsVoiceSettings;
		}

		public static bool CheckPermission(PermissionType permission)
		{
			return true;
		}
	}
}
