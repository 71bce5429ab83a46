/*
 * Holds one path card in the editor list and shows its focus and selection with highlight objects.
 * SetEditorPathCard puts the card under this holder. SetFocus and Select store their flag, pass it
 * on to the card when there is one, and then call refresh. refresh works out every highlight and
 * arrow again from the stored flags, so the visuals always match the last call, whatever the order
 * of calls.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The card is parented under this holder; the holder keeps the list index and shows focus,
    /// selection and (while selected) the arrows named by selectionArrowDirectionFlags.
    /// </summary>
    public class EditorPathCardGraphic : MonoBehaviour
    {
        [Flags]
        public enum SelectionArrowDirectionFlags
        {
            None = 0,
            Left = 1 << 0,
            Right = 1 << 1,
        }

        public GameObject FocusHighlight;
        public GameObject SelectedHighlight;
        public GameObject LeftArrow;
        public GameObject RightArrow;

        /// <summary>
        /// NonSerialized, so it is not saved with the object; it stays -1 until a caller gives it
        /// the list position.
        /// </summary>
        [NonSerialized] public int index = -1;
        public SelectionArrowDirectionFlags selectionArrowDirectionFlags = SelectionArrowDirectionFlags.None;

        public EditorPathCard SourceCard { get; private set; }
        public bool IsFocused { get; private set; }
        public bool IsSelected { get; private set; }

        /// <summary>
        /// Without a card nothing is owned.
        /// </summary>
        public bool IsOwned
        {
            get { return SourceCard != null && SourceCard.IsOwned; }
        }

        private void Awake()
        {
            // Sets the visuals to the starting state, where both flags are false, so any highlight
            // left active on the object starts switched off.
            refresh();
        }

        public void SetEditorPathCard(EditorPathCard card)
        {
            SourceCard = card;
            if (card != null)
            {
                // worldPositionStays is false, so the card keeps its local offsets under the new
                // parent; zeroing localPosition then puts it exactly on the holder.
                card.transform.SetParent(transform, false);
                card.transform.localPosition = Vector3.zero;
            }
            refresh();
        }

        public void SetFocus(bool value)
        {
            IsFocused = value;
            if (SourceCard != null)
            {
                if (value)
                    SourceCard.Focus();
                else
                    SourceCard.Unfocus();
            }
            refresh();
        }

        public void Select(bool value)
        {
            IsSelected = value;
            if (SourceCard != null)
                SourceCard.Select(value);
            refresh();
        }

        private void refresh()
        {
            if (FocusHighlight != null)
                FocusHighlight.SetActive(IsFocused);
            if (SelectedHighlight != null)
                SelectedHighlight.SetActive(IsSelected);
            // An arrow shows only while selected and only if its bit is set; with Left | Right but
            // IsSelected false, both arrows stay hidden.
            if (LeftArrow != null)
                LeftArrow.SetActive(IsSelected && (selectionArrowDirectionFlags & SelectionArrowDirectionFlags.Left) != 0);
            if (RightArrow != null)
                RightArrow.SetActive(IsSelected && (selectionArrowDirectionFlags & SelectionArrowDirectionFlags.Right) != 0);
        }
    }
}
