/*
 * Model name and starting messages of a chat request, kept in a context or parsed from fetched
 * JSON.
 */
using System;
using System.Collections.Generic;

namespace ChatGptNpc
{
    [Serializable]
    public class ChatGptPayload
    {
        public string model;
        public List<Message> messages;

        [Serializable]
        public class Message
        {
            public string role;
            public string content;
        }
    }
}
