/*
 * Records, for one panel, the callbacks that show and hide it and the other panels it relates to
 * as companions, cohabitants or ordered priors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Ccg;
using UnityEngine.Analytics;
using UnityEngine.Assertions;
using UnityEngine.Purchasing;
using TMPro;

namespace BrisaTec.Ccg {
	class PanelBehavior {
		public EPanel Panel;
		public Action<bool, bool, System.Object> Show;
		public Action<bool, bool> Hide;
		public HashSet<EPanel> Companions;

		public HashSet<EPanel> Cohabitable;

		public List<EPanel> Priors;
		
		/// <summary>
		/// Starts with empty collections and null Show and Hide, so both callbacks must be assigned
		/// before they are invoked.
		/// </summary>
		public PanelBehavior(EPanel panel) {
			this.Panel = panel;
			this.Show = null;
			this.Hide = null;
			this.Companions = new HashSet<EPanel>();
			this.Cohabitable = new HashSet<EPanel>();
			this.Priors = new List<EPanel>();
		}
	}
}
