/*
 * Pairs the creature and the enchantment that occupy one lane, either of which may be null. Both
 * deserialization passes go to whichever are present, creature first, and stop at the first
 * failure.
 */
using System;

namespace BrisaTec.Ccg
{
    [Serializable]
    public struct SLane
    {
        public SCreature creature;
        public SLaneEnchantment enchantment;

      public bool Marker { get; set; }

      public SLane(SCreature creature, SLaneEnchantment enchantment)
        {
            this.creature = creature;
            this.enchantment = enchantment;
            // Every lane built through this constructor starts with Marker false.
            Marker = false;
        }

        public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
        {
            // A null creature or enchantment is skipped rather than treated as a failure.
            if (creature != null && !creature.OnAfterJsonDeserialize1Self(sgame, splayer))
            {
                return false;
            }
            if (enchantment != null && !enchantment.OnAfterJsonDeserialize1Self(sgame, splayer))
            {
                return false;
            }
            return true;
        }

        public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
        {
            if (creature != null && !creature.OnAfterJsonDeserialize2Post(sgame, splayer))
            {
                return false;
            }
            if (enchantment != null && !enchantment.OnAfterJsonDeserialize2Post(sgame, splayer))
            {
                return false;
            }
            return true;
        }
    }
}
