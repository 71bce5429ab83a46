using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// What one player has selected (hovered or picked) on the board: at most one object at a
    /// time. Each Player owns one; FrontPlayer is the one of the player the view faces.
    /// </summary>
    public class SelectionController
    {
        readonly Player owner;
        ISelectableObject selectedObject;
        object lastClicked;
        float lastClickTime = float.NegativeInfinity;
        int clickCount;

        public SelectionController(Player owner)
        {
            this.owner = owner;
        }

        public Player Owner { get { return owner; } }

        public ISelectableObject SelectedObject { get { return selectedObject; } }

        public static SelectionController FrontPlayer
        {
            get
            {
                if (!SceneSingleton<GameController>.IsInstantiated) {
                    return null;
                }
                var player = SceneSingleton<GameController>.Instance.FrontPlayer;
                return player != null ? player.SelectionController : null;
            }
        }

        /// <summary>
        /// Selects the object if it accepts this controller; the previous selection is dropped
        /// first. Returns whether the object is selected afterwards.
        /// </summary>
        public bool TrySelect(ISelectableObject obj)
        {
            if (obj == null || isDestroyed(obj)) {
                return false;
            }
            if (ReferenceEquals(selectedObject, obj)) {
                return true;
            }
            if (!obj.IsSelectable(this)) {
                return false;
            }
            Clear();
            selectedObject = obj;
            obj.OnSelected(this);
            // The object the pointer selects is the target it hovers while a session runs.
            if (SceneSingleton<TargetingController>.IsInstantiated) {
                SceneSingleton<TargetingController>.Instance.EnterTarget(TargetingController.TargetOf(obj));
            }
            return true;
        }

        public void Unselect(ISelectableObject obj)
        {
            if (obj != null && ReferenceEquals(selectedObject, obj)) {
                Clear();
            }
        }

        public void Clear()
        {
            var previous = selectedObject;
            selectedObject = null;
            if (previous != null && !isDestroyed(previous)) {
                previous.OnUnselected(this);
                if (SceneSingleton<TargetingController>.IsInstantiated) {
                    SceneSingleton<TargetingController>.Instance.ExitTarget(TargetingController.TargetOf(previous));
                }
            }
        }

        public bool IsSelected(ISelectableObject obj)
        {
            return obj != null && ReferenceEquals(selectedObject, obj);
        }

        public bool CanBeUnzoomed()
        {
            return selectedObject != null && !isDestroyed(selectedObject) && selectedObject.IsZoomed && selectedObject.CanBeUnzoomed();
        }

        public void Unzoom()
        {
            if (CanBeUnzoomed()) {
                selectedObject.Unzoom();
            }
        }

        /// <summary>
        /// Counts clicks on the same object within thresholdSec of each other: 1 for a single
        /// click, 2 for a double click, and so on.
        /// </summary>
        public int CheckDoubleClick(object obj, float thresholdSec)
        {
            float now = Time.unscaledTime;
            if (obj != null && ReferenceEquals(obj, lastClicked) && now - lastClickTime <= thresholdSec) {
                ++clickCount;
            } else {
                clickCount = 1;
            }
            lastClicked = obj;
            lastClickTime = now;
            return clickCount;
        }

        /// <summary>The pointer entered a board object: the front player selects it, if it accepts.</summary>
        public static void PointerEntered(ISelectableObject obj)
        {
            if (GameController.IsGameValid && FrontPlayer != null) {
                FrontPlayer.TrySelect(obj);
            }
        }

        /// <summary>The pointer left a board object: the front player no longer selects it.</summary>
        public static void PointerExited(ISelectableObject obj)
        {
            if (GameController.IsGameValid && FrontPlayer != null) {
                FrontPlayer.Unselect(obj);
            }
        }

        /// <summary>
        /// Whether a board entity may be selected: not while selection is disabled, and during
        /// targeting only when it is a valid target.
        /// </summary>
        public static bool IsSelectableEntity(IEntity entity)
        {
            if (ModalStates.Instance.IsSelectionDisabled()) {
                return false;
            }
            var targeting = SceneSingleton<TargetingController>.IsInstantiated ? SceneSingleton<TargetingController>.Instance : null;
            return targeting == null || !targeting.IsTargeting || targeting.IsValidTarget(entity);
        }

        public static void AllPlayersUnselect(ISelectableObject obj)
        {
            if (obj == null || !SceneSingleton<GameController>.IsInstantiated) {
                return;
            }
            foreach (var player in SceneSingleton<GameController>.Instance.Players) {
                if (player != null && player.SelectionController != null) {
                    player.SelectionController.Unselect(obj);
                }
            }
        }

        static bool isDestroyed(ISelectableObject obj)
        {
            var unityObject = obj as Object;
            return !ReferenceEquals(unityObject, null) && unityObject == null;
        }
    }
}
