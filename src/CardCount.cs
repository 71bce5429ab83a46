/*
 * Holds a card GUID and an unsigned count as read-only fields, set by a constructor or copied from
 * another instance.
 */
using BrisaTec.Util;
using System;
namespace BrisaTec.Ccg
{
    [Serializable]
	public class CardCount
	{
		public readonly GUID cardguid;
		public readonly uint count;
		private CardCount() { }
		public CardCount(GUID _cardguid, uint n)
		{
            cardguid = _cardguid;
			count = n;
		}
		public CardCount(CardCount other)
		{
			cardguid = other.cardguid;
			count = other.count;
		}
	}
}
