/*
 * Destroys its own GameObject in the first Update where card is null, including when it was never
 * assigned.
 */
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class Placeholder : MonoBehaviour
    {
        public BaseCard card { get; set; }

        private void Update()
        {
            if (this.card == null)
            {
                Destroy(this.gameObject);
            }
        }
    }
}
