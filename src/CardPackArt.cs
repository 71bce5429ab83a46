using BrisaTec;
using BrisaTec.Ccg;
using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Card pack art.
	/// </summary>
	public class CardPackArt : MonoBehaviour
	{
		public CardPack CardPack{ get; set; }


		/// <summary>
		/// Called when card pack is opened.
		/// </summary>
		public void OnOpened()
		{
			// Relays an animation event on the art to the owning pack; CardPack must already be
			// set by CardPack.Initialize.
			this.CardPack.OnOpened();
		}
	}
}
