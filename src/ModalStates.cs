using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A modal state is set by an actor with an end function; clearing it (by code, a click when
    /// click-to-clear is on, or escape) removes it and then runs the end function. The last state
    /// set that is not suppressed is the Mode and receives clicks.
    /// </summary>
    public class ModalStates : GlobalSingleton<ModalStates>
    {
        private class Entry
        {
            public ModalState State;
            public object Actor;
            public Action EndFunction;
            public Func<bool> ClickAction;
            public bool ClickToClear;
            public bool ConsumesClicks = true;
            public bool Suppressed;
        }

        private readonly List<Entry> stack = new List<Entry>();

        public event EventHandler<ModalStateChangedArgs> Changed;

        /// <summary>The topmost unsuppressed state, or None.</summary>
        public ModalState Mode
        {
            get
            {
                Entry top = getTop();
                return top != null ? top.State : ModalState.None;
            }
        }

        /// <summary>Escape for the topmost state: its click action runs, or else it is cleared. False when no state is up.</summary>
        public static bool TryEscape()
        {
            if (!IsInstantiated)
            {
                return false;
            }
            ModalStates states = Instance;
            Entry top = states.getTop();
            if (top == null)
            {
                return false;
            }
            if (top.ClickAction != null && top.ClickAction())
            {
                return true;
            }
            states.Clear(top.State, null);
            return true;
        }

        public void Set(ModalState state, object actor = null, Action endFunction = null)
        {
            if (state == ModalState.None)
            {
                return;
            }
            Entry entry = find(state);
            if (entry != null)
            {
                // Setting a state again hands it to the new actor and moves it to the top.
                stack.Remove(entry);
            }
            entry = new Entry();
            entry.State = state;
            entry.Actor = actor;
            entry.EndFunction = endFunction;
            // A context menu leaves its dismissal to its state (clearing it hides the menu): a click elsewhere clears it.
            entry.ClickToClear = state == ModalState.ContextMenu;
            stack.Add(entry);
            raiseChanged(state, true);
        }

        /// <summary>
        /// Removes the state and runs its end function. With an actor, only that actor's state is
        /// cleared; null clears it whoever set it.
        /// </summary>
        public void Clear(ModalState state, object actor = null)
        {
            Entry entry = find(state);
            if (entry == null)
            {
                return;
            }
            if (actor != null && !ReferenceEquals(entry.Actor, actor))
            {
                return;
            }
            stack.Remove(entry);
            raiseChanged(state, false);
            if (entry.EndFunction != null)
            {
                entry.EndFunction();
            }
        }

        /// <summary>Drops every state without running end functions.</summary>
        public void HardReset()
        {
            List<Entry> removed = new List<Entry>(stack);
            stack.Clear();
            for (int i = removed.Count - 1; i >= 0; i--)
            {
                raiseChanged(removed[i].State, false);
            }
        }

        /// <summary>True while any unsuppressed state is up.</summary>
        public bool IsActive()
        {
            return getTop() != null;
        }

        public bool IsActive(ModalState state)
        {
            return find(state) != null;
        }

        public bool IsActive(ModalState state, object actor)
        {
            Entry entry = find(state);
            return entry != null && ReferenceEquals(entry.Actor, actor);
        }

        public bool IsActiveAndUnsuppressed(ModalState state)
        {
            Entry entry = find(state);
            return entry != null && !entry.Suppressed;
        }

        /// <summary>Keeps the state active but takes it out of Mode, clicks and selection blocking.</summary>
        public void Suppress(ModalState state, object actor)
        {
            Entry entry = find(state);
            if (entry != null && (actor == null || ReferenceEquals(entry.Actor, actor)) && !entry.Suppressed)
            {
                entry.Suppressed = true;
                raiseChanged(state, false);
            }
        }

        /// <summary>True while an unsuppressed state that consumes clicks is up: cards and slugs must not be selected.</summary>
        public bool IsSelectionDisabled()
        {
            foreach (Entry entry in stack)
            {
                if (!entry.Suppressed && entry.ConsumesClicks)
                {
                    return true;
                }
            }
            return false;
        }

        public T GetActorForState<T>(ModalState state) where T : class
        {
            Entry entry = find(state);
            return entry != null ? entry.Actor as T : null;
        }

        public void SetEndFunction(ModalState state, Action endFunction)
        {
            Entry entry = find(state);
            if (XDebug.Verify(entry != null, "ModalStates.SetEndFunction: {0} is not active", state))
            {
                entry.EndFunction = endFunction;
            }
        }

        /// <summary>The action gets the clicks of the state while it is on top; returning true means the click was used.</summary>
        public void SetClickAction(ModalState state, Func<bool> clickAction)
        {
            Entry entry = find(state);
            if (XDebug.Verify(entry != null, "ModalStates.SetClickAction: {0} is not active", state))
            {
                entry.ClickAction = clickAction;
            }
        }

        public void EnableClickToClear(ModalState state)
        {
            Entry entry = find(state);
            if (XDebug.Verify(entry != null, "ModalStates.EnableClickToClear: {0} is not active", state))
            {
                entry.ClickToClear = true;
            }
        }

        public void DisableClickToClear(ModalState state)
        {
            Entry entry = find(state);
            if (entry != null)
            {
                entry.ClickToClear = false;
            }
        }

        public void SetConsumesClicks(ModalState state, bool consumesClicks)
        {
            Entry entry = find(state);
            if (XDebug.Verify(entry != null, "ModalStates.SetConsumesClicks: {0} is not active", state))
            {
                entry.ConsumesClicks = consumesClicks;
            }
        }

        /// <summary>
        /// A click anywhere on screen: the topmost state's click action, else click-to-clear. A
        /// click action that declines the click (false: its steps are over, as the deck editor's
        /// tutorial after its last page or a card wheel past its double-click window) ends the
        /// state, as escape does.
        /// </summary>
        public void HandleClick()
        {
            Entry top = getTop();
            if (top == null)
            {
                return;
            }
            if (top.ClickAction != null)
            {
                if (!top.ClickAction())
                {
                    Clear(top.State, null);
                }
            }
            else if (top.ClickToClear)
            {
                Clear(top.State, null);
            }
            // A state that does not consume clicks, ended by this one (a hint over the card it zoomed), passes it on to the state under it.
            if (!top.ConsumesClicks && getTop() != top)
            {
                HandleClick();
            }
        }

        public void Update()
        {
            // A scene with a FullScreenOverlay routes clicks through it; elsewhere any click counts.
            if (!FullScreenOverlay.IsInstantiated && Input.GetMouseButtonDown(0))
            {
                HandleClick();
            }
        }

        private Entry find(ModalState state)
        {
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                if (stack[i].State == state)
                {
                    return stack[i];
                }
            }
            return null;
        }

        private Entry getTop()
        {
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                if (!stack[i].Suppressed)
                {
                    return stack[i];
                }
            }
            return null;
        }

        private void raiseChanged(ModalState state, bool set)
        {
            EventHandler<ModalStateChangedArgs> handler = Changed;
            if (handler != null)
            {
                handler(this, new ModalStateChangedArgs(state, set));
            }
        }
    }
}
