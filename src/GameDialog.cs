using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Show queues a message with up to two buttons and returns its token; the oldest queued
    /// message is the one on screen. Choosing a button runs its callback with the token (a button
    /// without a callback just hides the message). Hide(token) removes a message whether shown or
    /// still queued. While any message is up, ModalState.GameDialog is set (unless another holds it).
    /// </summary>
    public class GameDialog : MonoBehaviour
    {
        public Text Text;
        public ProxyButton[] Buttons;

        private class Request
        {
            public int Token;
            public string Text;
            public string[] ButtonTexts;
            public Action<int>[] ButtonActions;
            public float Duration;
            public float BackgroundAlpha;
            public float ShowAt;
            public float HideAt;
        }

        private static readonly List<Request> requests = new List<Request>();
        private static int nextToken = 1;
        private static GameDialog host;
        private Request displayed;

        /// <summary>The token of the message on screen, or 0.</summary>
        public static int CurrentToken
        {
            get { return requests.Count > 0 ? requests[0].Token : 0; }
        }

        /// <summary>The text of the message on screen, or null.</summary>
        public static string CurrentText
        {
            get { return requests.Count > 0 ? requests[0].Text : null; }
        }

        /// <summary>The button labels of the message on screen (empty when it has none).</summary>
        public static string[] CurrentButtons
        {
            get { return requests.Count > 0 ? (string[])requests[0].ButtonTexts.Clone() : new string[0]; }
        }

        public static bool IsShowing(int token)
        {
            return find(token) != null;
        }

        /// <summary>
        /// Queues a message. backgroundAlpha below 0 keeps the dialog's own backdrop; delay holds
        /// the message back for that many seconds.
        /// </summary>
        public static int Show(string text, string button1 = null, Action<int> action1 = null, string button2 = null, Action<int> action2 = null, float backgroundAlpha = -1f, float delay = 0f)
        {
            List<string> texts = new List<string>();
            List<Action<int>> actions = new List<Action<int>>();
            if (button1 != null)
            {
                texts.Add(button1);
                actions.Add(action1);
            }
            if (button2 != null)
            {
                texts.Add(button2);
                actions.Add(action2);
            }
            return enqueue(text, texts.ToArray(), actions.ToArray(), 0f, backgroundAlpha, delay);
        }

        /// <summary>A message with one button, and a backdrop alpha and delay as in the full form.</summary>
        public static int Show(string text, string button1, Action<int> action1, float backgroundAlpha, float delay = 0f)
        {
            return Show(text, button1, action1, null, null, backgroundAlpha, delay);
        }

        /// <summary>A message without buttons; a duration above 0 hides it after that many seconds, 0 keeps it until Hide.</summary>
        public static int Show(string text, float duration)
        {
            return enqueue(text, new string[0], new Action<int>[0], duration, -1f, 0f);
        }

        /// <summary>A message with one OK button that hides it and then runs the callback.</summary>
        public static int ShowOk(string text, Action<int> onOk = null)
        {
            return Show(text, Localization.Get("OK"), tok =>
            {
                Hide(tok);
                if (onOk != null)
                {
                    onOk(tok);
                }
            });
        }

        public static void Hide(int token)
        {
            Request request = find(token);
            if (request == null)
            {
                return;
            }
            requests.Remove(request);
            refresh();
        }

        /// <summary>Chooses a button of the message on screen, as a click on it does.</summary>
        public static bool Choose(int buttonIndex)
        {
            if (requests.Count == 0 || Time.time < requests[0].ShowAt)
            {
                return false;
            }
            Request request = requests[0];
            if (buttonIndex < 0 || buttonIndex >= request.ButtonActions.Length)
            {
                return false;
            }
            Action<int> action = request.ButtonActions[buttonIndex];
            if (action != null)
            {
                action(request.Token);
            }
            else
            {
                Hide(request.Token);
            }
            return true;
        }

        private static int enqueue(string text, string[] buttonTexts, Action<int>[] buttonActions, float duration, float backgroundAlpha, float delay)
        {
            Request request = new Request();
            request.Token = nextToken++;
            request.Text = text ?? string.Empty;
            request.ButtonTexts = buttonTexts;
            request.ButtonActions = buttonActions;
            request.Duration = duration;
            request.BackgroundAlpha = backgroundAlpha;
            request.ShowAt = Time.time + Math.Max(0f, delay);
            requests.Add(request);
            refresh();
            return request.Token;
        }

        private static Request find(int token)
        {
            foreach (Request request in requests)
            {
                if (request.Token == token)
                {
                    return request;
                }
            }
            return null;
        }

        private static GameDialog getHost()
        {
            if (host == null)
            {
                // The message box kept across scenes is saved hidden until its first message.
                host = Array.Find(FindObjectsOfType<GameDialog>(true), dialog => dialog.gameObject.scene.name == "DontDestroyOnLoad") ?? FindObjectOfType<GameDialog>();
                if (host == null)
                {
                    GameObject go = new GameObject("GameDialog");
                    DontDestroyOnLoad(go);
                    host = go.AddComponent<GameDialog>();
                }
            }
            return host;
        }

        private static void refresh()
        {
            bool any = requests.Count > 0;
            if (ModalStates.IsInstantiated || any)
            {
                ModalStates states = ModalStates.Instance;
                if (states != null)
                {
                    // The state is set as GameDialog's own, so its last message clears only that and
                    // not the state a text input dialog holds.
                    if (any && !states.IsActive(ModalState.GameDialog))
                    {
                        states.Set(ModalState.GameDialog, typeof(GameDialog));
                    }
                    else if (!any && states.IsActive(ModalState.GameDialog))
                    {
                        states.Clear(ModalState.GameDialog, typeof(GameDialog));
                    }
                }
            }
            if (any || host != null)
            {
                getHost().display(any ? requests[0] : null);
            }
        }

        private void display(Request request)
        {
            if (request != null && Time.time < request.ShowAt)
            {
                request = null;
            }
            if (request != null && request.Duration > 0f && request.HideAt <= 0f)
            {
                request.HideAt = Time.time + request.Duration;
            }
            if (request != null && ReferenceEquals(displayed, request))
            {
                return;
            }
            displayed = request;
            // A message still waiting for its delay keeps the object active so Update runs, with
            // nothing of the answered one (its text, its buttons) shown.
            foreach (Transform child in transform)
            {
                child.gameObject.SetActive(request != null);
            }
            if (request == null)
            {
                gameObject.SetActive(requests.Count > 0);
                return;
            }
            // Shown first: a button's label is written to its text only while the text is active.
            gameObject.SetActive(true);
            if (Text != null)
            {
                Text.text = request.Text;
            }
            if (Buttons != null)
            {
                for (int i = 0; i < Buttons.Length; i++)
                {
                    ProxyButton button = Buttons[i];
                    if (button == null)
                    {
                        continue;
                    }
                    bool used = i < request.ButtonTexts.Length;
                    button.SetGameObjectActive(used);
                    if (used)
                    {
                        int index = i;
                        button.Text = request.ButtonTexts[i];
                        button.SetButtonClickHandler(() => Choose(index));
                    }
                }
            }
        }

        public void Update()
        {
            if (!ReferenceEquals(this, host))
            {
                return;
            }
            Request current = requests.Count > 0 ? requests[0] : null;
            if (current != null && current.Duration > 0f && current.HideAt > 0f && Time.time >= current.HideAt)
            {
                Hide(current.Token);
                return;
            }
            display(current);
        }
    }
}
