/*
 * Holds a board object's current target state and forwards each change to a display callback,
 * while registering with TargetingController whenever the object is enabled so the controller can
 * push states to it. The entity it stands for is either given by Init or looked up on a parent
 * Entity component.
 */
using System;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Marks a board object (portrait, library, graveyard, artifact ...) as something the
    /// TargetingController can target. The controller pushes the target state here; the owner
    /// shows it through the action given to InitSetTargetStateAction.
    /// </summary>
    public class TargetableObject : MonoBehaviour
    {
        public enum TargetStateT
        {
            None,
            Targetable,
            Targeted,
            Untargetable
        }

        [Tooltip("Canvas object whose rect is the pointer area of the target while a modal selection darkens the board.")]
        public GameObject modalSelectionCanvas;

        IEntity entity;
        Action<TargetStateT> setTargetStateAction;

        public TargetStateT TargetState { get; private set; } = TargetStateT.None;

        public IEntity Entity
        {
            get
            {
                // The parent lookup runs only while the cached value is null, so an object with no
                // Entity parent searches again on every read; Init sets the value directly and
                // skips the lookup.
                if (entity == null) {
                    var e = GetComponentInParent<Entity>();
                    entity = e != null ? e.IEntity : null;
                }
                return entity;
            }
        }

        public void Init(IEntity entity)
        {
            this.entity = entity;
        }

        public void InitSetTargetStateAction(Action<TargetStateT> action)
        {
            setTargetStateAction = action;
            // The action is called at once with the current state, so a display attached in the
            // middle of a session starts out showing the right state.
            if (setTargetStateAction != null) {
                setTargetStateAction(TargetState);
            }
        }

        public void SetTargetState(TargetStateT targetState)
        {
            // Pushing the state the object already has does not call the action, so the display
            // runs only on real changes.
            if (TargetState == targetState) {
                return;
            }
            TargetState = targetState;
            if (setTargetStateAction != null) {
                setTargetStateAction(targetState);
            }
        }

        public void OnEnable()
        {
            TargetingController.Register(this);
        }

        public void OnDisable()
        {
            TargetingController.Unregister(this);
        }
    }
}
