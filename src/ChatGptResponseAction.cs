/*
 * Serializable pairing of a response keyword with the UnityEvent to raise for it, editable in the
 * inspector.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Events;

[System.Serializable]
public class ChatGptResponseAction
{
    [Tooltip("La keyword esattamente come viene ricevuta da chatGpt")]
    public string keyword;
    /// <summary>
    /// Data saved under the field names "event" or "action" still loads into eventAction.
    /// </summary>
    [FormerlySerializedAs("event")]
    [FormerlySerializedAs("action")]
    public UnityEvent eventAction;

    public ChatGptResponseAction(string keyword, UnityEvent eventAction)
    {
        this.keyword = keyword;
        this.eventAction = eventAction;
    }
}
