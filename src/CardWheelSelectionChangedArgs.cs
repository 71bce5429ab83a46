/*
 * Carries a card wheel selection change to event handlers: the kind of change plus the card and
 * index that entered or left. The constructor is protected, so the Add, Remove and Reset factories
 * are the way to build one. Each factory fills unused card slots with null and unused indexes with
 * -1.
 */
using System;

namespace BrisaTec.Ccg
{

    [Serializable]
    public class CardWheelSelectionChangedArgs : EventArgs
    {
        public CardWheelSelectionChangedType ChangeType;

        public Card NewItem;

        public int NewIndex;

        public Card OldItem;

        public int OldIndex;

        #region Constructors

        protected CardWheelSelectionChangedArgs(CardWheelSelectionChangedType changeType, Card newItem, int newIndex, Card oldItem, int oldIndex)
        {
            ChangeType = changeType;
            NewItem = newItem;
            NewIndex = newIndex;
            OldItem = oldItem;
            OldIndex = oldIndex;
        }

        #endregion // Constructors
        #region Public methods
        public static CardWheelSelectionChangedArgs Add(Card item, int index)
        {
            // Add(card, 2) gives NewItem card and NewIndex 2, with OldItem null and OldIndex -1;
            // Remove mirrors this into the Old fields.
            return new CardWheelSelectionChangedArgs(CardWheelSelectionChangedType.Add, item, index, null, -1);
        }
        public static CardWheelSelectionChangedArgs Remove(Card item, int index)
        {
            return new CardWheelSelectionChangedArgs(CardWheelSelectionChangedType.Remove, null, -1, item, index);
        }
        public static CardWheelSelectionChangedArgs Reset()
        {
            return new CardWheelSelectionChangedArgs(CardWheelSelectionChangedType.Reset, null, -1, null, -1);
        }
        #endregion // Public Methods
    }

} // namespace BrisaTec.Ccg
