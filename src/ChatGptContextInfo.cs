/*
 * Defines an asset that holds a conversation's payload source, a message history limit, a list of
 * variables and a list of keyword-to-event bindings. Callers register and remove UnityAction
 * listeners by keyword. Keywords match by exact, case-sensitive string comparison.
 * AddResponseAction reuses an existing entry, so entries added through it stay one per keyword.
 * ResponseActions must be non-null before any keyword method runs, since each one searches the
 * list directly.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using ChatGptNpc;
using System.Linq;

[CreateAssetMenu(fileName = "ChatBotContextInfo", menuName = "ChatGPT NPC/Context info", order = 2)]
public class ChatGptContextInfo : ScriptableObject
{
    public string urlPayload;
    public ChatGptPayload localPayload;
    public List<ChatGptResponseAction> ResponseActions;
    public string[] Variables;
    public int maxPayloadMessageHistory = 30;

    /// <summary>
    /// Sets the asset's object name and stores the given list itself, not a copy, so later keyword
    /// edits also change the caller's list.
    /// </summary>
    public void Init(string name, List<ChatGptResponseAction> actions, string[] variables)
    {
        this.name = name;
        this.ResponseActions = actions;
        this.Variables = variables;
    }

    public void AddResponseAction(string keyword, UnityAction action)
    {
        // Takes the first entry with this keyword, so if duplicates were added to the list
        // directly, only the earliest gains the listener.
        var responseAction = ResponseActions.FirstOrDefault(responseAction => responseAction.keyword == keyword);
        
        if (responseAction != null)
        {
            responseAction.eventAction.AddListener(action);
            return;
        }

        // A new entry gets its own UnityEvent so its listeners are not shared with other keywords.
        responseAction = new ChatGptResponseAction(keyword, new UnityEvent());
        responseAction.eventAction.AddListener(action);
        
        ResponseActions.Add(responseAction);
    }

    public void RemoveResponseKeyword(string keyword)
    {
        // Drops every entry with this keyword, duplicates included, together with all their
        // listeners.
        ResponseActions.RemoveAll(responseAction => responseAction.keyword == keyword);
    }
    
    public void RemoveResponseAction(string keyword, UnityAction action)
    {
        // Only the first matching entry loses the listener; the entry itself stays in the list
        // even when it has no listeners left.
        var responseAction = ResponseActions.FirstOrDefault(responseAction => responseAction.keyword == keyword);
        
        if (responseAction != null)
        {
            responseAction.eventAction.RemoveListener(action);
        }
    }

    public bool ResponseActionExists(string keyword)
    {
        return ResponseActions.Exists(responseAction => responseAction.keyword == keyword);
    }
    
}
