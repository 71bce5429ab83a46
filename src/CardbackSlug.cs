/*
 * A single entry in the cardback scroll list: it holds a DeckCardback, draws it on a renderer and
 * shows a lock object when the entry is locked.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CardbackSlug : MonoBehaviour, ISlug
    {
        public GameObject GameObject { get { return gameObject; } }
        public Transform Transform { get { return transform; } }

        /// <summary>
        /// Read by the picker to set the current cardback and caption when this entry is selected.
        /// </summary>
        public DeckCardback Cardback;

        public Renderer Art;
        public GameObject Lock;
        public bool IsLocked;

        public SlugState State 
        { 
            get
            {
                return _State;
            }
            
            set
            {
                _State = value;
                onUpdateState();
            }
        }
        SlugState _State = SlugState.Normal;

        bool _Selected;
        public bool Selected
        {
            get
            {
                return _Selected;
            }

            set
            {
                _Selected = value;
                onUpdateState();
            }
        }

        bool _Invalid = false;
        public bool Invalid
        {
            get
            {
                return _Invalid;
            }

            set
            {
                _Invalid = value;
                onUpdateState();
            }
        }

        /////////////////////////////////////////////////////////////////////
        private void onUpdateState()
        {
        }

        public void Start()
        {
            // Syncs the lock object with IsLocked, which may have been set by Init before Start
            // ran.
            if ( Lock != null )
            {
                Lock.SetActive(IsLocked);
            }
        }   

        /// <summary>
        /// Sets the cardback and lock state; Art falls back to this object's Renderer when not
        /// assigned.
        /// </summary>
        public void Init(DeckCardback cardback, bool unlocked)
        {
            Cardback = cardback;
            IsLocked = !unlocked;

            if ( Art == null )
                Art = GetComponent<Renderer>();

            CardUtil.SetupCardback(cardback, Art);    

            if ( XDebug.Verify( Lock != null ) )
                Lock.SetActive(IsLocked);
        }

        /// <summary>
        /// Changes only the shown cardback; IsLocked and the lock object stay as they were, which
        /// suits the preview slug.
        /// </summary>
        public void SetCardback(DeckCardback cardback)
        {
            Cardback = cardback;
            CardUtil.SetupCardback(cardback, Art);
        }

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
        }
    }
}
