using UnityEngine;

namespace BrisaTec.Ccg
{
    public class StoreWeeklyChestEmblem : MonoBehaviour
    {
        private static readonly int animatorParamShow = Animator.StringToHash("Show");
        private static readonly int animatorParamOpen = Animator.StringToHash("Open");

        public Animator Animator;
        /// <summary>The lit emblem, shown while Show is true.</summary>
        public GameObject Emblem;

        private bool show;
        private bool opening;

        /// <summary>Set every frame by the tile; only a change reaches the animator.</summary>
        public bool Show
        {
            get { return show; }
            set
            {
                if (show == value)
                {
                    return;
                }
                show = value;
                if (Animator != null)
                {
                    Animator.SetBool(animatorParamShow, value);
                }
                if (Emblem != null)
                {
                    Emblem.SetActive(value);
                }
            }
        }

        public bool IsOpening
        {
            get { return opening; }
        }

        /// <summary>The chest is being opened (true) or has finished showing its rewards (false).</summary>
        public void OnOpen(bool open)
        {
            opening = open;
            if (Animator != null)
            {
                Animator.SetBool(animatorParamOpen, open);
            }
        }
    }
}
