using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// IPosition over a card: the positioning helpers place the card through it.
    /// </summary>
    public class CardPosition : IPosition
    {
        readonly BaseCard card;

        public CardPosition(BaseCard card)
        {
            this.card = card;
        }

        public Vector3 Position
        {
            get { return card.transform.position; }
            set { card.SetPosition(value); }
        }

        public Transform Transform { get { return card.transform; } }
    }
}
