using System;
using BrisaTec;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Watches a card wheel's selection and tells whether its count lies within
	/// SelectionMin..SelectionMax: IsValid for the Ok button, CanAdd/CanTarget to refuse picks past
	/// the maximum. IsValidChanged fires when IsValid flips. Dispose stops the watching.
	/// </summary>
	public class SelectionCountValidator : IDisposable
	{
		readonly CardWheel cardWheel;
		bool isValid;
		bool disposed;

		public int SelectionMin { get; private set; }
		public int SelectionMax { get; private set; }

		public event EventHandler IsValidChanged;

		public SelectionCountValidator(CardWheel cardWheel, int selectionMin, int selectionMax)
		{
			XDebug.Verify(cardWheel != null);
			this.cardWheel = cardWheel;
			SelectionMin = Math.Max(0, selectionMin);
			SelectionMax = Math.Max(SelectionMin, selectionMax);
			if (cardWheel != null)
				cardWheel.SelectionChanged += onSelectionChanged;
			isValid = computeIsValid();
		}

		int Count => cardWheel != null ? cardWheel.SelectedCardCount : 0;

		public bool IsValid => isValid;

		/// <summary>
		/// True while one more card may be selected.
		/// </summary>
		public bool CanAdd => Count < SelectionMax;

		/// <summary>
		/// For CardWheel.CanTarget: null allows the pick; a selected card can always be
		/// unselected.
		/// </summary>
		public string CanTarget(Card card)
		{
			if (cardWheel != null && card != null && cardWheel.IsSelected(card))
				return null;
			return CanAdd ? null : Localization.Get("MaxCardsSelected");
		}

		bool computeIsValid()
		{
			int count = Count;
			return count >= SelectionMin && count <= SelectionMax;
		}

		void onSelectionChanged(object sender, CardWheelSelectionChangedArgs args)
		{
			bool valid = computeIsValid();
			if (valid == isValid)
				return;
			isValid = valid;
			IsValidChanged?.Invoke(this, EventArgs.Empty);
		}

		public void Dispose()
		{
			if (disposed)
				return;
			disposed = true;
			if (cardWheel != null)
				cardWheel.SelectionChanged -= onSelectionChanged;
			IsValidChanged = null;
		}
	}
}
