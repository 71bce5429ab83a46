/*
 * Shows the player levels that carry rewards as a virtualized vertical scroll list, keeping slug
 * instances only for the rows near the viewport and reusing them as the view moves. Start
 * normalizes the ScrollRect and builds the level list and content height, then marks the list
 * dirty. Update calls RefreshPlayerLevelScroll while the dirty flag is set, and
 * OnRectTransformDimensionsChange sets it again. The first refresh rewrites every visible slug and
 * scrolls to the first unclaimed reward level. Scroll events refill the rows through the same
 * refreshRewardScroll without forcing data onto slugs whose index is unchanged.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using BrisaTec;
using BrisaTec.Util;
using System;


namespace BrisaTec.Ccg
{
	//----------------------------------------------------------------------------
	public class PlayerLevelsPanel : MonoBehaviour
	{
		public ScrollRect PlayerLevelScroll;
		public RectOffset PlayerLevelPadding;
		public float PlayerLevelSpacing = 0f;
		public PlayerLevelSlug PlayerLevelSlugPrefab;
		public Color PlayerLevelSlugBackground0 = Color.black;
		public Color PlayerLevelSlugBackground1 = Color.gray;
		public Color PlayerLevelSlugRewardSocket0 = Color.gray;
		public Color PlayerLevelSlugRewardSocket1 = Color.black;
		public RectTransform TooltipParent;

		float targetPlayerLevelScrollPos;
		List<BaseRewardSlug> playerLevelSlugs = new List<BaseRewardSlug>();
		List<PlayerLevelData> rewardLevels;
		Coroutine scrollLevelCoroutine;
		bool scrollRectDirty;
		bool updateCurrentPosition;

		//------------------------------------------------------------------------
		public int Level => ClientController.IsInstantiated ? ClientController.Instance.PlayerLevel : 1;
		public bool Interactable { get; set; }

		//------------------------------------------------------------------------
		void Start()
		{
			InputNormalizer.Normalize(PlayerLevelScroll);

			initPlayerLevelPanel();
		}

		//------------------------------------------------------------------------
		void Update()
		{
			if (scrollRectDirty)
				RefreshPlayerLevelScroll();
		}

		//------------------------------------------------------------------------
		void initPlayerLevelPanel(bool setvpos = true)
		{
			if (!XDebug.Verify(PlayerLevelScroll != null && PlayerLevelScroll.viewport != null && PlayerLevelScroll.content != null && PlayerLevelSlugPrefab != null))
				return;

			// count them all in case we have not reached them, or we rolled them back
			rewardLevels = new List<PlayerLevelData>();
			int refreshVPosOnLevel = -1;
			// Levels run from 1 up to MaxPlayerLevel minus one, so the level at MaxPlayerLevel
			// itself is never listed.
			for (int i = 1; i < WorldDatabase.Instance.MaxPlayerLevel; ++i)
			{
				PlayerLevelData levelData = WorldDatabase.Instance.GetPlayerLevelData(i);
				// Missing level data is reported through Verify and skipped; levels with null or
				// empty rewards are left out of the list.
				if (XDebug.Verify(levelData != null) && levelData.Rewards != null && levelData.Rewards.Count > 0)
				{
					rewardLevels.Add(levelData);
					if (refreshVPosOnLevel < 0)
					{
						if ( // we haven't claimed it...
							ClientController.Instance.ClaimedLevelRewards == null ||
							!ClientController.Instance.ClaimedLevelRewards.Get(levelData.Level)
							)
						{
							// the first not claimed, visible -> unlocked rewards and that's where we 
							refreshVPosOnLevel = rewardLevels.Count - 1;
						}
					}
				}
			}

			// set the content height
			float height = PlayerLevelPadding.top + PlayerLevelPadding.bottom + (float)rewardLevels.Count * (getSlugHeight(PlayerLevelSlugPrefab) + PlayerLevelSpacing);
			// The listener is removed before it is added, so running init again leaves one
			// subscription.
			PlayerLevelScroll.onValueChanged.RemoveListener(onPlayerLevelScroll);
			PlayerLevelScroll.onValueChanged.AddListener(onPlayerLevelScroll);

			// this is needed because the content size can be smaller than the viewport size: can cause scrolling where there is none
			height = XMath.Max(PlayerLevelScroll.viewport.rect.height, height);

			// only change the light panel height
			PlayerLevelScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

			// slugs will be positioned on first refresh
			scrollRectDirty = true;
			// This flag is read once by the next successful refresh and then cleared, so the jump
			// to the current level happens a single time.
			updateCurrentPosition = true;
		}

		//------------------------------------------------------------------------
		void OnRectTransformDimensionsChange()
		{
			// Layout size changes make Update reflow the rows on the next frame.
			scrollRectDirty = true;
		}

		//------------------------------------------------------------------------
		public void RefreshPlayerLevelScroll()
		{
			if (rewardLevels != null)
			{
				// With no reward levels the dirty flag stays set, so the check repeats every
				// frame.
				if (XDebug.Verify(rewardLevels.Count > 0))
				{
					refreshRewardScroll(rewardLevels.Count, PlayerLevelScroll, PlayerLevelSlugPrefab, playerLevelSlugs, PlayerLevelPadding, PlayerLevelSpacing, true,
						(ss, ii) =>
						{
							PlayerLevelSlug slug = ss as PlayerLevelSlug;
							if (XDebug.Verify(slug != null))
								slug.SetData(this, ii, rewardLevels[ii]);
						}
					);

					scrollRectDirty = false;
					if (updateCurrentPosition)
					{
						int idx = getCurrentIndex();
						if (idx >= 0)
						{
							// Example: with 5 rows, index 0 gives 5/4, clamped to 1; index 2 gives
							// 3/4 = 0.75; index 4 gives 1/4 = 0.25.
							targetPlayerLevelScrollPos = (float)(rewardLevels.Count - idx) / (float)(rewardLevels.Count - 1);
							MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref scrollLevelCoroutine, doScrollVert(PlayerLevelScroll, XMath.Clamp(targetPlayerLevelScrollPos, 0f, 1f)));
						}
						updateCurrentPosition = false;
					}
				}
			}
		}

		//------------------------------------------------------------------------
		int getCurrentIndex()
		{
			if (!XDebug.Verify(rewardLevels != null))
				return -1;

			// This repeats the init scan to find the first level with rewards that is not claimed
			// (with no claim data this is the first such level), then maps it to its row.
			for (int i = 1; i < WorldDatabase.Instance.MaxPlayerLevel; ++i)
			{
				PlayerLevelData levelData = WorldDatabase.Instance.GetPlayerLevelData(i);
				if (XDebug.Verify(levelData != null) && levelData.Rewards != null && levelData.Rewards.Count > 0)
				{
					if ( // we have not claimed it...
						ClientController.Instance.ClaimedLevelRewards == null ||
						!ClientController.Instance.ClaimedLevelRewards.Get(levelData.Level)
						)
					{
						// the first not claimed, visible -> unlocked rewards and that's where we 
						int fidx = rewardLevels.FindIndex(mm => (mm == levelData));
						if (fidx >= 0)
							return fidx;
					}
				}
			}

			// When every reward level is claimed, the last row is the target.
			return rewardLevels.Count - 1;
		}

		//------------------------------------------------------------------------
		void onPlayerLevelScroll(Vector2 value)
		{
			// Not forced, so only slugs whose Index changed get new data.
			refreshRewardScroll(rewardLevels.Count, PlayerLevelScroll, PlayerLevelSlugPrefab, playerLevelSlugs, PlayerLevelPadding, PlayerLevelSpacing, false,
				(ss, ii) =>
				{
					PlayerLevelSlug slug = ss as PlayerLevelSlug;
					if (XDebug.Verify(slug != null))
						slug.SetData(this, ii, rewardLevels[ii]);
				}
			);
		}

		//------------------------------------------------------------------------
		float getSlugHeight(BaseRewardSlug prefab)
		{
			return prefab.RectTransform.rect.height;
		}

		//------------------------------------------------------------------------
		static void setAnchoredPosition(Transform transform, float y)
		{
			var rt = transform.GetComponent<RectTransform>();
			if (XDebug.Verify(rt != null))
			{
				rt.anchoredPosition = new Vector2(0f, y);
			}
		}

		//------------------------------------------------------------------------
		IEnumerator doScrollVert(ScrollRect scroll, float position)
		{
			// Without this frame of delay, the normalized position would be applied before the new
			// content height takes effect.
			yield return null; // need to wait one frame to make sure sizes are up to date
			scroll.verticalNormalizedPosition = position;
		}

		//------------------------------------------------------------------------
		void refreshRewardScroll(int count, ScrollRect scrollrect, BaseRewardSlug prefab, List<BaseRewardSlug> slugs,
			RectOffset padding, float spacing, bool forceRefresh, System.Action<BaseRewardSlug, int> setData)
		{
			if (!XDebug.Verify(scrollrect != null && prefab != null && slugs != null))
				return;
			// An inactive panel does no work, but the caller still clears its dirty flag.
			if (!isActiveAndEnabled)
				return;
			if (!XDebug.Verify(count > 0))
				return;

			// instantiate prefabs as needed; fill the slots from their children
			int firstidx, lastidx, cidx;
			float vmin = scrollrect.content.anchoredPosition.y;
			float vmax = vmin + scrollrect.viewport.rect.height;
			float slugToSlug = getSlugHeight(prefab) + spacing;
			// Example: step 104, both paddings 10, vmin 520 and a 400-high viewport (vmax 920)
			// give first = 510/104 = 4, minus 1 = 3, and last = 930/104 = 8, plus 2 = 10, each
			// clamped to the valid rows.
			firstidx = XMath.Clamp((int)((vmin - padding.top) / slugToSlug) - 1, 0, count - 1);
			lastidx = XMath.Clamp((int)((vmax + padding.bottom) / slugToSlug) + 2, 0, count - 1);
			// adjust what is visible
			cidx = 0;
			for (int i = firstidx; i <= lastidx; ++i)
			{
				// Pooled slugs are handed out in order, so slot 0 shows row firstidx, slot 1 the
				// next row, and so on; new slugs are created only when the pool runs out.
				if (cidx < slugs.Count)
				{
					BaseRewardSlug slug = slugs[cidx];
					if (!slug.gameObject.activeSelf)
						slug.gameObject.SetActive(true);
					if (slug.Index != i || forceRefresh)
					{
						setData(slug, i);
					}
					// Row 0 gets the largest y and the last row the smallest; for example, with
					// count 20, i 3, step 104 and bottom padding 10 this gives 10 + 16.5 * 104 =
					// 1726.
					setAnchoredPosition(slug.transform, padding.bottom + ((float)count - (float)i - 0.5f) * slugToSlug);
				}
				else
				{
					// create missing
					BaseRewardSlug slug = Instantiate(prefab, scrollrect.content);
					if (!slug.gameObject.activeSelf)
						slug.gameObject.SetActive(true);
					if (slug.Index != i || forceRefresh)
					{
						setData(slug, i);
					}
					setAnchoredPosition(slug.transform, padding.bottom + ((float)count - (float)i - 0.5f) * slugToSlug);
					slugs.Add(slug);
				}
				++cidx;
			}

			//remove the rest
			for (; cidx < slugs.Count; ++cidx)
			{
				BaseRewardSlug rslug = slugs[cidx];
				if (rslug.gameObject.activeSelf)
				{
					rslug.gameObject.SetActive(false);
				}
			}
		}

	}

}
