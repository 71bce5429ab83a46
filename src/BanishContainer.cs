/*
 * Acts as the container for banished cards, which keeps no cards at all: adding and removing do
 * nothing, index queries return -1 and the transform and placeholder parent are null. Several
 * members call XDebug.Verify(false) instead of doing work. The actual banish behaviour is in
 * Unzoom, which detaches the card, marks it for destruction, plays the banish effect and animates
 * it to a resting spot before scheduling it for destruction.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class BanishContainer : ICardContainer
	{
		/// <summary>
		/// There is no scene object behind this container, so the getter fails a Verify and yields
		/// null.
		/// </summary>
		public Transform transform
		{
			get
			{
                BrisaTec.XDebug.Verify(false);
                return null;
			}
		}

		/// <summary>
		/// Nothing is stored, which is why LogicalIndex below reports -1 for every card.
		/// </summary>
		public void AddLogical( BaseCard card )
		{
		}

		public void RemoveLogical( BaseCard card )
		{
		}

		public void AddVisual( BaseCard card, int index )
		{
		}

		public void RemoveVisual( BaseCard card )
		{
            BrisaTec.XDebug.Verify(false);
        }

		public int LogicalIndex( BaseCard card )
		{
			return -1;
		}

		public int VisualIndex( BaseCard card )
		{
            BrisaTec.XDebug.Verify(false);
            return -1;
		}

		public void Select( BaseCard card, SelectionController selector )
		{
		}

		public void Unselect( BaseCard card, SelectionController selector )
		{
		}

		public bool SelectNext( int dir )
		{
            BrisaTec.XDebug.Verify(false);
            return false;
		}

		public Transform PlaceholderParent
		{
			get { return null; }
		}

		public void GetCardPosition( BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca )
		{
            BrisaTec.XDebug.Verify(false);
            pos = Vector3.zero;
            rot = Quaternion.identity;
            sca = Vector3.zero;
		}

		/// <summary>
		/// Forwards to the card overload, so it also fails the Verify and yields zero position,
		/// identity rotation and zero scale.
		/// </summary>
		public void GetCardPosition( Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca )
		{
			GetCardPosition( placeholder.card, out pos, out rot, out sca );
		}

		public void Unzoom( BaseCard card )
		{
			// The banish sequence runs only when Verify passes for a non-null card.
			if (BrisaTec.XDebug.Verify(card != null))
			{
                // The zoom hint is looked up only when a GameController exists in the scene.
                if (Util.SceneSingleton<GameController>.IsInstantiated)
                {
                    ZoomHint hintControl = Util.SceneSingleton<GameController>.Instance.Hints.GetHintControl<ZoomHint>();
                    if (hintControl != null)
                    {
                        hintControl.Disable();
                    }
                }
                
                // Stops any animation path already on the card before the banish path is started.
                AnimPath.Cancel( card.gameObject );
				card.SetLogicalContainer( null );
				card.SetState( CardState.PendingDestruction );

                card.PlayFxFromPrefab(Util.GlobalSingleton<GameDatabase>.Instance.prefabs.CardBanishFxDefault);

				// calculate the banish animation final destination. If this card has an owner, then the owner handles where the resting spot is for the
				// discarding of cards since fullpile/overflow banishing comes from the deck instead of the player's banish area.
				Transform banishTarget = ((card.Owner != null) ? card.Owner.BanishTarget : null);
                // With no owner or no owner target, the card animates to its own current
                // transform, so the move only takes up the banish time before destruction.
                if (!BrisaTec.XDebug.Verify(banishTarget != null))
                {
                    banishTarget = card.transform;
                }

				float zoomTime = Util.GlobalSingleton<GameDatabase>.Instance.uiData.CardBanishTime;
				AnimPath.Animate
				(
					card.gameObject,
					new AnimPath.Node[] { new AnimPath.Node( banishTarget.position, banishTarget.rotation, zoomTime ) },
					() =>
					{
                        Util.SceneSingleton<GameController>.Instance.ScheduleForDestruction( card.gameObject );
					},
					AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable |
					AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend |
					AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut
				);

				GameController.ZoomTarget.Unzoom();
			}
		}
	}
}
