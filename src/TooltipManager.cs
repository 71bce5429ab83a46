using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class TooltipManager<T> : SceneSingleton<TooltipManager<T>> where T : MonoBehaviour, ITooltip
	{
		public T TooltipPrefab;

		public Camera DefaultCamera;
		public Canvas DefaultCanvas;
		public RectTransform DefaultCanvasContent;
		public Camera AboveOverlayCamera;
		public RectTransform AboveOverlayCanvasContent;

		/// <summary>
		/// Screen margins, in pixels, that tooltips keep clear of.
		/// </summary>
		public RectOffset Margins = new RectOffset();

		private class Entry
		{
			public T Tooltip;
			public Coroutine Pending;
		}

		private readonly Dictionary<(GameObject, string), Entry> tooltips = new Dictionary<(GameObject, string), Entry>();
		private CardTooltipCollection cardTooltipCollectionTemplate;

		public static bool ShowTooltip(GameObject owner, Vector3 bias, Func<T, bool> setValues)
		{
			return ShowTooltipEx(owner, bias, null, null, 0f, setValues);
		}

		public static bool ShowTooltip(GameObject owner, Vector3 bias, T prefab, Func<T, bool> setValues)
		{
			return ShowTooltipEx(owner, bias, prefab, null, 0f, setValues);
		}

		public static bool ShowTooltip(GameObject owner, Vector3 bias, T prefab, string style, Func<T, bool> setValues)
		{
			return ShowTooltipEx(owner, bias, prefab, style, 0f, setValues);
		}

		/// <summary>
		/// Shows a tooltip of the given style (prefab, or the manager's default prefab) for owner after
		/// delay seconds, replacing one already shown for that owner and style. setValues fills it in;
		/// false from it cancels the tooltip.
		/// </summary>
		public static bool ShowTooltipEx(GameObject owner, Vector3 bias, T prefab, string style, float delay, Func<T, bool> setValues)
		{
			TooltipManager<T> manager = Instance;
			if (manager == null || owner == null)
				return false;
			return manager.show(owner, bias, prefab, style ?? string.Empty, delay, setValues);
		}

		/// <summary>
		/// Refreshes the values and placement of a tooltip already shown for owner and style.
		/// </summary>
		public static void UpdateTooltip(GameObject owner, Vector3 bias, string style, Func<T, bool> setValues)
		{
			TooltipManager<T> manager = Instance;
			if (manager == null || owner == null)
				return;
			Entry entry;
			if (!manager.tooltips.TryGetValue((owner, style ?? string.Empty), out entry) || entry.Tooltip == null)
				return;
			if (setValues != null && !setValues(entry.Tooltip))
			{
				manager.hide((owner, style ?? string.Empty));
				return;
			}
			entry.Tooltip.SetBias(bias);
		}

		/// <summary>
		/// Fades out every tooltip owner has, whatever its style.
		/// </summary>
		public static void HideTooltip(GameObject owner)
		{
			TooltipManager<T> manager = Instance;
			if (manager == null)
				return;
			foreach ((GameObject, string) key in new List<(GameObject, string)>(manager.tooltips.Keys))
			{
				if (key.Item1 == owner)
					manager.hide(key);
			}
		}

		/// <summary>
		/// Fades out all tooltips of the style, or of every style when style is null.
		/// </summary>
		public static void HideAll(string style = null)
		{
			TooltipManager<T> manager = Instance;
			if (manager == null)
				return;
			foreach ((GameObject, string) key in new List<(GameObject, string)>(manager.tooltips.Keys))
			{
				if (style == null || key.Item2 == style)
					manager.hide(key);
			}
		}

		/// <summary>
		/// Removes every tooltip at once, without fading.
		/// </summary>
		public static void Clear()
		{
			TooltipManager<T> manager = Instance;
			if (manager == null)
				return;
			foreach (Entry entry in manager.tooltips.Values)
			{
				if (entry.Pending != null)
					manager.StopCoroutine(entry.Pending);
				if (entry.Tooltip != null)
					entry.Tooltip.Destroy();
			}
			manager.tooltips.Clear();
		}

		public static bool IsTooltipVisible(GameObject owner, string style = null)
		{
			TooltipManager<T> manager = Instance;
			if (manager == null || owner == null)
				return false;
			Entry entry;
			return manager.tooltips.TryGetValue((owner, style ?? string.Empty), out entry) && entry.Tooltip != null;
		}

		public static RectOffset GetMargins()
		{
			TooltipManager<T> manager = Instance;
			return manager != null && manager.Margins != null ? manager.Margins : new RectOffset();
		}

		/// <summary>
		/// Local corners (top right, bottom left), where the centre is 0, and size of the default canvas content.
		/// </summary>
		public bool GetCanvasCoordinates(out Vector2 topRight, out Vector2 bottomLeft, out float width, out float height)
		{
			topRight = bottomLeft = Vector2.zero;
			width = height = 0f;
			RectTransform content = DefaultCanvasContent;
			if (!XDebug.Verify(content != null))
				return false;
			bottomLeft = content.rect.min;
			topRight = content.rect.max;
			width = topRight.x - bottomLeft.x;
			height = topRight.y - bottomLeft.y;
			return true;
		}

		/// <summary>
		/// An inactive card tooltip collection kept for measuring, created on first use.
		/// </summary>
		public CardTooltipCollection GetOrCreateCardTooltipCollectionTemplate()
		{
			if (cardTooltipCollectionTemplate == null)
			{
				CardTooltipCollection prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.CardTooltipCollection;
				if (!XDebug.Verify(prefab != null))
					return null;
				Transform parent = DefaultCanvasContent != null ? (Transform)DefaultCanvasContent : transform;
				cardTooltipCollectionTemplate = Instantiate(prefab, parent, false);
				cardTooltipCollectionTemplate.gameObject.SetActive(false);
			}
			return cardTooltipCollectionTemplate;
		}

		public override void OnDestroy()
		{
			Clear();
			base.OnDestroy();
		}

		private bool show(GameObject owner, Vector3 bias, T prefab, string style, float delay, Func<T, bool> setValues)
		{
			if (prefab == null)
				prefab = TooltipPrefab;
			if (!XDebug.Verify(prefab != null))
				return false;

			(GameObject, string) key = (owner, style);
			hide(key);

			Entry entry = new Entry();
			tooltips[key] = entry;
			if (delay > 0f)
				entry.Pending = StartCoroutine(showAfterDelay(key, entry, bias, prefab, delay, setValues));
			else
				return create(key, entry, bias, prefab, setValues);
			return true;
		}

		private IEnumerator showAfterDelay((GameObject, string) key, Entry entry, Vector3 bias, T prefab, float delay, Func<T, bool> setValues)
		{
			yield return new WaitForSeconds(delay);
			entry.Pending = null;
			Entry current;
			if (tooltips.TryGetValue(key, out current) && current == entry && key.Item1 != null)
				create(key, entry, bias, prefab, setValues);
		}

		private bool create((GameObject, string) key, Entry entry, Vector3 bias, T prefab, Func<T, bool> setValues)
		{
			T tooltip = Instantiate(prefab, key.Item1.transform, false);
			if (setValues != null && !setValues(tooltip))
			{
				tooltips.Remove(key);
				tooltip.Destroy();
				return false;
			}
			entry.Tooltip = tooltip;
			tooltip.OnFade = isOn =>
			{
				if (!isOn && tooltip != null)
					tooltip.Destroy();
			};
			tooltip.SetBias(bias);
			tooltip.FadeIn();
			return true;
		}

		private void hide((GameObject, string) key)
		{
			Entry entry;
			if (!tooltips.TryGetValue(key, out entry))
				return;
			tooltips.Remove(key);
			if (entry.Pending != null)
				StopCoroutine(entry.Pending);
			if (entry.Tooltip != null)
				entry.Tooltip.FadeOut();
		}
	}
}
