/*
 * Shows the player's Maat reward levels in a vertical scroll list that only keeps slugs for rows
 * near the viewport. Start collects the Maat entries that carry rewards, sizes the content and
 * marks the scroll dirty. The next Update then lays out and fully binds the visible slugs, and
 * once scrolls to the first unclaimed entry. Scroll events re-place slugs without forcing data,
 * and size changes mark the scroll dirty again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class PlayerMaatPanel : MonoBehaviour
    {
        public ScrollRect   MaatRewardsScroll;
        public RectOffset   MaatRewardPadding;
        public float        MaatRewardSpacing;
        public MaatRewardSlug MaatRewardSlugPrefab;
        public RectTransform TooltipParent;

        public Color        MaatRewardSlugBackground0 = Color.black;
        public Color        MaatRewardSlugBackground1 = Color.gray;
        public Color        MaatRewardSlugRewardSocket0 = Color.gray;
        public Color        MaatRewardSlugRewardSocket1 = Color.black;

        /// <summary>
        /// Pool of slug instances under the scroll content, reused front to back on each refresh
        /// and hidden rather than destroyed when surplus.
        /// </summary>
        List<BaseRewardSlug> maatRewardSlugs = new List<BaseRewardSlug>();
        float                targetMaatRewardScrollPos;
        /// <summary>
        /// Entries from WorldDatabase with at least one reward, in ascending Maat index order; a
        /// list position is the row index passed to a slug.
        /// </summary>
        List<PlayerMaatData> maatRewards;
        Coroutine            scrollMaatCoroutine;
        /// <summary>
        /// Set by init and by size changes and consumed by Update, so a forced full refresh runs at
        /// most once per frame.
        /// </summary>
        bool                 scrollRectDirty;
		/// <summary>
		/// Requests a single scroll to the current entry on the next full refresh.
		/// </summary>
		bool                 updateCurrentPosition;

        public bool Interactable { get; set; }

        void Start()
        {
            InputNormalizer.Normalize(MaatRewardsScroll, 1.0f);
            initMaatPanel();
        }

        void Update()
        {
            if (scrollRectDirty)
                RefreshMaatRewardScroll();
        }

        public void RefreshMaatRewardScroll()
        {
            if (maatRewards != null)
            {
                // An empty list returns before the dirty flag is cleared, so Update retries every
                // frame.
                if (!XDebug.Verify(maatRewards.Count > 0)) { return; }
                refreshRewardScroll(maatRewards.Count,
                                    MaatRewardsScroll,
                                    MaatRewardSlugPrefab,
                                    maatRewardSlugs,
                                    MaatRewardPadding,
                                    MaatRewardSpacing,
                                    true,
                                    (ss, ii) =>
                                    {
                                        var mrs = ss as MaatRewardSlug;
                                        if (!XDebug.Verify(mrs != null)) { return; }
                                        mrs.SetData(this, ii, maatRewards[ii]);
                                    });
                scrollRectDirty = false;

				if (updateCurrentPosition)
				{
					var index = getCurrentIndex();
					if (index >= 0)
					{
						// Row 0 is at the top, so low indices map near 1; with 5 rows, index 0
						// gives 5/4 = 1.25, clamped to 1, and index 4 gives 1/4 = 0.25.
						targetMaatRewardScrollPos = (maatRewards.Count - index) / (maatRewards.Count - 1.0f);
						MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref scrollMaatCoroutine, doScrollVert(MaatRewardsScroll, targetMaatRewardScrollPos.Clamp(0, 1)));
					}
					updateCurrentPosition = false;
				}
            }
        }

        /// <summary>
        /// Returns the list position of the lowest-index rewarded entry whose claimed bit is clear
        /// (all count as unclaimed when the claimed set is null), or the last row when all are
        /// claimed; -1 only when the list is missing.
        /// </summary>
        int getCurrentIndex()
        {
            if (!XDebug.Verify(maatRewards != null)) { return -1; }
            for (var i = 1; i < WorldDatabase.Instance.MaxMaatIndex; i++)
            {
                var maatData = WorldDatabase.Instance.GetPlayerMaatData(i);
                if (!XDebug.Verify(maatData != null)) { continue; }
                if (maatData.Rewards == null || maatData.Rewards.Count <= 0) { continue; }
                if (ClientController.Instance.ClaimedMaatRewards == null || !ClientController.Instance.ClaimedMaatRewards.Get(maatData.Index))
                {
					var index = maatRewards.FindIndex(mm => mm == maatData);
					if (index >= 0)
					{
						return index;
					}
                }
            }
            return maatRewards.Count - 1;
        }

        /// <summary>
        /// Scroll listener: re-places slugs for the new visible range, calling SetData only on
        /// slugs whose Index changes.
        /// </summary>
        void onMaatRewardScroll(Vector2 value)
        {
            refreshRewardScroll(maatRewards.Count,
                                MaatRewardsScroll,
                                MaatRewardSlugPrefab,
                                maatRewardSlugs,
                                MaatRewardPadding,
                                MaatRewardSpacing,
                                false,
                                (ss, ii) =>
                                {
                                    var mrs = ss as MaatRewardSlug;
                                    if (!XDebug.Verify(mrs != null)) { return; }
                                    mrs.SetData(this, ii, maatRewards[ii]);
                                });
        }

        void initMaatPanel()
        {
            if (!XDebug.Verify( MaatRewardsScroll != null &&
                                MaatRewardsScroll.viewport != null &&
                                MaatRewardsScroll.content != null &&
                                MaatRewardSlugPrefab != null)) { return; }

            maatRewards = new List<PlayerMaatData>();
            var currentDataIndex = -1;
            for (var i = 1; i < WorldDatabase.Instance.MaxMaatIndex; i++)
            {
                var maatData = WorldDatabase.Instance.GetPlayerMaatData(i);
                if (XDebug.Verify(maatData != null))
                {
                    if (maatData.Rewards != null && maatData.Rewards.Count > 0)
                    {
                        maatRewards.Add(maatData);
                        if (currentDataIndex < 0)
                        {
                            if (ClientController.Instance.ClaimedMaatRewards == null || !ClientController.Instance.ClaimedMaatRewards.Get(maatData.Index))
                            {
                                currentDataIndex = maatRewards.Count - 1;
                            }
                        }
                    }
                }
            }

            // Each row takes prefab height plus spacing; 20 rows of 90 with spacing 10 and padding
            // 10/10 give 20 + 2000 = 2020.
            var scrollHeight = MaatRewardPadding.top + MaatRewardPadding.bottom + (maatRewards.Count * (getSlugHeight(MaatRewardSlugPrefab) + MaatRewardSpacing));
            // Removing first keeps the listener from being added twice if init runs again.
            MaatRewardsScroll.onValueChanged.RemoveListener(onMaatRewardScroll);
            MaatRewardsScroll.onValueChanged.AddListener(onMaatRewardScroll);

            // Never smaller than the viewport, so a short list still fills it.
            scrollHeight = scrollHeight.Max(MaatRewardsScroll.viewport.rect.height);
            MaatRewardsScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, scrollHeight);
            scrollRectDirty = true;

			updateCurrentPosition = true;
        }

        /// <summary>
        /// The visible range depends on viewport height, so the next Update redoes the layout.
        /// </summary>
        void OnRectTransformDimensionsChange()
        {
            scrollRectDirty = true;
        }

        float getSlugHeight(BaseRewardSlug prefab)
        {
            var rect = prefab.RectTransform.rect;
            return rect.height;
        }

        static void setAnchoredPosition(Transform transform, float y)
        {
            var rect = transform.GetComponent<RectTransform>();
            if (!XDebug.Verify(rect != null)) { return; }
            rect.anchoredPosition = new Vector2(0.0f, y);
        }

        /// <summary>
        /// The one-frame wait makes the assignment land after this frame's content resize and slug
        /// placement.
        /// </summary>
        IEnumerator doScrollVert(ScrollRect scroll, float position)
        {
            yield return null;
            scroll.verticalNormalizedPosition = position;
        }

        /// <summary>
        /// Works out which rows overlap the viewport plus a margin and binds them to pooled slugs,
        /// creating slugs when the pool is short and hiding leftovers. With forceRefresh every
        /// placed slug gets setData; otherwise only slugs whose Index differs.
        /// </summary>
        void refreshRewardScroll(   int count,
                                    ScrollRect scrollrect,
                                    BaseRewardSlug prefab,
                                    List<BaseRewardSlug> slugs,
                                    RectOffset padding,
                                    float spacing,
                                    bool forceRefresh,
                                    System.Action<BaseRewardSlug, int> setData)
        {
            if (!XDebug.Verify( scrollrect != null &&
                                prefab != null &&
                                slugs != null)) { return; }
            if (!isActiveAndEnabled) { return; }
            if (!XDebug.Verify(count > 0)) { return; }

            float offset, height;
            int end, index;

            // The content's y offset is how far the list has scrolled; adding the viewport height
            // gives the visible bottom edge in the same units.
            offset = scrollrect.content.anchoredPosition.y;
            height = offset + scrollrect.viewport.rect.height;

            var slugHeight = getSlugHeight(prefab) + spacing;
            // With a slot of 100, top padding 10 and offset 250, 240/100 truncates to 2 and the
            // margin row gives 1; negatives clamp to 0.
            var minIndex = (int)((offset - padding.top) / slugHeight) - 1;
            index = minIndex.Clamp(0, count - 1);

            // Same example with viewport 400 and bottom padding 10: 660/100 truncates to 6, plus 2
            // margin rows is 8, clamped to the last row.
            end = (int)((height + padding.bottom) / slugHeight) + 2;
            end = end.Clamp(0, count - 1);

            var slugIndex = 0;
            while (index <= end && slugIndex < slugs.Count)
            {
                BaseRewardSlug slug = slugs[slugIndex];
                if (!slug.gameObject.activeSelf)
                {
                    slug.gameObject.SetActive(true);
                }
                if (((slug.Index != index) || forceRefresh))
                {
                    setData(slug, index);
                }
                // Slot centre measured upward from the content bottom so index 0 is highest: 10
                // rows, slot 100, bottom padding 10 put index 0 at 10 + 9.5*100 = 960.
                setAnchoredPosition(slug.transform, padding.bottom + ((count - (index + 0.5f)) * slugHeight));
                index++;
                slugIndex++;
            }
            // The pool ran out before the visible range did, so new instances are parented under
            // the content and kept.
            while (index <= end)
            {
                var newSlug = GameObject.Instantiate(prefab, scrollrect.content);
                if (!newSlug.gameObject.activeSelf)
                {
                    newSlug.gameObject.SetActive(true);
                }
                if (((newSlug.Index != index) || forceRefresh))
                {
                    setData(newSlug, index);
                }
                setAnchoredPosition(newSlug.transform, padding.bottom + ((count - (index + 0.5f)) * slugHeight));
                slugs.Add(newSlug);
                index++;
                slugIndex++;
            }
            while (slugIndex < slugs.Count)
            {
                BaseRewardSlug slug = slugs[slugIndex];
                if (slug.gameObject.activeSelf)
                {
                    slug.gameObject.SetActive(false);
                }
                slugIndex++;
            }
        }
    }
}
