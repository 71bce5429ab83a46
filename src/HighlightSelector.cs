using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class HighlightSelector : MonoBehaviour
	{
		[Serializable]
		public class Highlight
		{
			public HighlightStyleFlags Style;
			public GameObject Target;
		}

		/// <summary>
		/// Highlight objects by priority: the first whose style is set is shown, the rest hidden.
		/// </summary>
		public Highlight[] Highlights = new Highlight[0];

		private HighlightStyleFlags flags;
		private bool enableHighlights = true;

		public HighlightStyleFlags Flags
		{
			get { return flags; }
		}

		/// <summary>
		/// When false every highlight is hidden, but the requested styles are kept.
		/// </summary>
		public bool EnableHighlights
		{
			get { return enableHighlights; }
			set
			{
				enableHighlights = value;
				refresh();
			}
		}

		public void EnableFlags(HighlightStyleFlags style, bool enable)
		{
			if (enable)
				flags |= style;
			else
				flags &= ~style;
			refresh();
		}

		public void ClearFlags()
		{
			flags = HighlightStyleFlags.None;
			refresh();
		}

		protected void OnEnable()
		{
			refresh();
		}

		private void refresh()
		{
			bool shown = false;
			foreach (Highlight highlight in Highlights)
			{
				if (highlight == null || highlight.Target == null)
					continue;
				bool show = enableHighlights && !shown && (flags & highlight.Style) != 0;
				highlight.Target.SetActive(show);
				shown |= show;
			}
		}
	}
}
