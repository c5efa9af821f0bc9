/*
 * Asks the OpenAI chat completions endpoint a question with streaming on and passes the answer on
 * piece by piece. SendQuestion builds the message list from the context's payload (stored locally
 * or fetched from urlPayload), recent history and the question. Send tracks the one live request,
 * so StopAnswer or a newer question can abort it. AnswerStream turns the server-sent events into
 * content chunks. After a complete answer, the exchange joins history and each response action
 * whose keyword appears in the answer runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ChatGptNpc
{
    public class ChatGptHandler : MonoBehaviour
    {
        [SerializeField] private string apiKey;
        [SerializeField] private ChatGptContextInfo contextInfo;
        public static ChatGptHandler Instance { get; private set; }

        /// <summary>
        /// Called once per streamed chunk of the answer, then once with "\n" when the answer is complete.
        /// </summary>
        public event Action<string> onResponseSuccess;
        /// <summary>
        /// Gets request.error when the payload fetch or the chat request fails; an aborted request
        /// raises nothing.
        /// </summary>
        public event Action<string> onResponseError;

        private const string APIUrl = "https://api.openai.com/v1/chat/completions";
        /// <summary>
        /// Holds user and assistant pairs from completed answers only; the whole list is kept, and
        /// only its tail is sent.
        /// </summary>
        private readonly List<ChatGptPayload.Message> history = new List<ChatGptPayload.Message>();
        private UnityWebRequest activeRequest;

        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Stops a running answer first. A null context uses the serialized one; variableValues fill
        /// the payload's {Variables} by index.
        /// </summary>
        public async void SendQuestion(string question, bool newConversation, ChatGptContextInfo context, string[] variableValues)
        {
            // Stopping first keeps an older answer from feeding chunks, its "\n" or its history
            // entry in among the new one's.
            StopAnswer();
            if (newConversation)
            {
                history.Clear();
            }
            context ??= contextInfo;

            var payload = context.localPayload;
            // A fetched payload replaces localPayload; if the fetch fails or is aborted, no
            // question is sent.
            if (!string.IsNullOrEmpty(context.urlPayload))
            {
                using var payloadRequest = UnityWebRequest.Get(context.urlPayload);
                if (!await Send(payloadRequest))
                {
                    return;
                }
                payload = JsonConvert.DeserializeObject<ChatGptPayload>(payloadRequest.downloadHandler.text);
            }

            // The order is payload messages, then the newest maxPayloadMessageHistory history
            // entries, then the question; with 6 entries and a limit of 4, Skip(2) keeps the last
            // two exchanges. Copies are filled, so the stored payload keeps its placeholders.
            var messages = payload.messages
                .Select(message => new ChatGptPayload.Message { role = message.role, content = Fill(message.content, context.Variables, variableValues) })
                .Concat(history.Skip(Math.Max(0, history.Count - context.maxPayloadMessageHistory)))
                .Append(new ChatGptPayload.Message { role = "user", content = question })
                .ToList();
            var body = JsonConvert.SerializeObject(new { model = payload.model, messages, stream = true });

            var answer = new StringBuilder();
            using var request = UnityWebRequest.Post(APIUrl, body, "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + apiKey);
            request.downloadHandler = new AnswerStream(chunk =>
            {
                answer.Append(chunk);
                onResponseSuccess?.Invoke(chunk);
            });
            if (!await Send(request))
            {
                return;
            }
            // Sent only after a successful Send, so listeners see the end marker only for answers
            // that arrived whole.
            onResponseSuccess?.Invoke("\n");

            var answerText = answer.ToString();
            history.Add(new ChatGptPayload.Message { role = "user", content = question });
            history.Add(new ChatGptPayload.Message { role = "assistant", content = answerText });
            // Each action runs at most once per answer, in ResponseActions order; an empty keyword
            // matches every answer.
            foreach (var responseAction in context.ResponseActions.Where(action => answerText.Contains(action.keyword)).ToList())
            {
                responseAction.eventAction.Invoke();
            }
        }

        /// <summary>
        /// Aborts the running request: no further chunks, no response actions.
        /// </summary>
        public void StopAnswer()
        {
            activeRequest?.Abort();
            activeRequest = null;
        }

        /// <summary>
        /// False when the request was aborted or failed; a failure is reported through onResponseError.
        /// </summary>
        private async Task<bool> Send(UnityWebRequest request)
        {
            activeRequest = request;
            await request.SendWebRequest();
            // A different activeRequest means StopAnswer or a later Send took over, so the outcome
            // is dropped without an error.
            if (activeRequest != request)
            {
                return false;
            }
            activeRequest = null;
            if (request.result != UnityWebRequest.Result.Success)
            {
                onResponseError?.Invoke(request.error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces "{name}" with the value at the same index, up to the shorter array; "Meet at
        /// {place}" with place = "harbour" gives "Meet at harbour". A value that holds a later
        /// placeholder gets replaced too.
        /// </summary>
        private static string Fill(string text, string[] names, string[] values)
        {
            for (var i = 0; names != null && values != null && i < Math.Min(names.Length, values.Length); i++)
            {
                text = text.Replace("{" + names[i] + "}", values[i]);
            }
            return text;
        }

        /// <summary>
        /// Reads server-sent events: "data: {json}" lines whose choices[0].delta.content is the next
        /// chunk, ended by "data: [DONE]".
        /// </summary>
        private class AnswerStream : DownloadHandlerScript
        {
            private readonly Action<string> onChunk;
            /// <summary>
            /// The decoder keeps state between calls, so a UTF-8 character split across two reads
            /// still decodes.
            /// </summary>
            private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
            private string pending = "";

            public AnswerStream(Action<string> onChunk)
            {
                this.onChunk = onChunk;
            }

            protected override bool ReceiveData(byte[] data, int dataLength)
            {
                var chars = new char[decoder.GetCharCount(data, 0, dataLength)];
                pending += new string(chars, 0, decoder.GetChars(data, 0, dataLength, chars, 0));
                int end;
                // Handles and removes each complete line, with Trim dropping a trailing "\r"; from
                // "data: {…}\n\ndata: [DON", the JSON line is read, the blank line is skipped and
                // "data: [DON" waits in pending.
                while ((end = pending.IndexOf('\n')) >= 0)
                {
                    var line = pending.Substring(0, end).Trim();
                    pending = pending.Substring(end + 1);
                    // Only "data: {" lines are parsed, so "data: [DONE]" and other lines are
                    // skipped; Substring(6) removes "data: ".
                    if (line.StartsWith("data: {"))
                    {
                        var content = (string)JObject.Parse(line.Substring(6)).SelectToken("choices[0].delta.content");
                        if (!string.IsNullOrEmpty(content))
                        {
                            onChunk(content);
                        }
                    }
                }
                return true;
            }
        }
    }
}
