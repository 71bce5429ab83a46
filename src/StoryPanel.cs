/*
 * Shows one chapter of story episodes as slugs in a scroll view, lets the player step between
 * chapters, and starts or continues a story mission. Show picks the chapter from the current scene
 * or the first playable chapter, then setup rebuilds the slugs, scrolls to an in-progress episode
 * and fills in the episode title and synopsis. Each later change of the view's current slug calls
 * onCurrentSlugChanged, which refreshes that text. Clicking the current available slug passes
 * through the coin limit warning before a mission is begun or a saved game is continued. The
 * chapter field is the shared state that setup, the chapter buttons and startMission all read.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
	public class StoryPanel : XBandPanel<StoryPanel>
	{
		public BrisaTec.Util.XTextLabel ChapterTitle;
		public XButton PrevChapterButton;
		public XButton NextChapterButton;
		public TextMeshProUGUI EpisodeTitle; // name of the current episode or the reason an episode is not available
		public TextMeshProUGUI EpisodeSynopsis; // description of the current episode or the reason an episode is not available
        public StorySlugScrollView StorySlugScrollView;         // center story card
		public StorySlug StorySlugPrefab; // used to generate a StorySlug for every episode
        public ProxyButton Button;
        private int current { get { return StorySlugScrollView.Current; } } // index of the current cell
		private StorySlug currentSlug { get { return StorySlugScrollView.CurrentSlug; } }

		private List<StorySlug> slugs = new List<StorySlug>();
		/// <summary>
		/// Stays -1 until Show runs, and is replaced each time the player moves to another chapter.
		/// </summary>
		private int chapter = -1; // which group of episodes we're showing, set by when we're shown

		protected override void Awake()
		{
			base.Awake();

			// set up the view
			if (XDebug.Verify(StorySlugScrollView != null))
			{
				// The event handler is registered here, before any slugs exist, so every later
				// selection change (including scroll-driven auto selection) refreshes the episode
				// text.
				StorySlugScrollView.AutoSelectOnScroll = true;
				StorySlugScrollView.OnCurrentChanged += onCurrentSlugChanged;
				StorySlugScrollView.AnglesY = new float[] { 0.0f };
				StorySlugScrollView.Scales = new float[] { 1.0f, 0.9f };
				StorySlugScrollView.OffsetsZ = new float[] { 0.0f };
				StorySlugScrollView.ZTerm = 0.0f;
				StorySlugScrollView.OffsetsX = new float[] { 0.0f, 0.1f };
				StorySlugScrollView.Init(slugs);
			}
		}

		private MissionData getCurrentMissionData()
		{
			// Both this and the episode count check below guard against stale indexes after the
			// chapter list or the slug set has changed.
			if (!XDebug.Verify(WorldDatabase.Instance.Chapters != null && chapter < WorldDatabase.Instance.Chapters.Count))
			{
				return null;
			}

			ChapterData chapterData = WorldDatabase.Instance.Chapters[chapter];
			if (!XDebug.Verify(chapterData != null && chapterData.Episodes != null && current < chapterData.Episodes.Count))
			{
				return null;
			}

			// Reads the mission from the view's current slug, since skipped episodes make slug
			// indexes differ from episode indexes.
			return currentSlug != null ? currentSlug.MissionData : null;
		}

		private void setup()
		{
			if (!XDebug.Verify(WorldDatabase.Instance.Chapters != null && chapter < WorldDatabase.Instance.Chapters.Count))
			{
				return;
			}

			// Get the chapter
			ChapterData chapterData = WorldDatabase.Instance.Chapters[chapter];

			// Set the Chapter Title
			if (XDebug.Verify(ChapterTitle != null && !string.IsNullOrEmpty(chapterData.Name)))
			{
                ChapterTitle.SetKey(chapterData.Name);
			}

			// clear any previous episodes that were shown
			StorySlugScrollView.Clear();

			// A value of -1 means no in-progress episode was found, so the view is not scrolled
			// and keeps its own default cell.
			int newSlugIndex = -1;
			
			// instantiate a UI slug for every episode in the chapter
			if (XDebug.Verify(chapterData.Episodes != null  &&  chapterData.Episodes.Count > 0))
			{
				MissionData inProgressMissionData = ClientController.Instance.GetStoryGameInProgress();
				GUID inProgressId = inProgressMissionData != null ? inProgressMissionData.Guid : GUID.Invalid;

				for (int slugIndex = 0; slugIndex < chapterData.Episodes.Count; ++slugIndex)
				{
					MissionData missionData = chapterData.Episodes[slugIndex];
					// Hidden and dev-only episodes get no slug, so the slug count can be smaller
					// than the episode count.
					if (missionData.Hide || missionData.DevOnly)
					{
						continue;
					}

					// Without mission state, every episode is treated as neither in progress nor
					// complete.
					bool inProgress = ClientController.Instance.HasMissionState ? ClientController.Instance.MissionState.IsInProgress(missionData.Guid) : false;
					bool complete = ClientController.Instance.HasMissionState ? ClientController.Instance.MissionState.IsComplete(missionData.Guid) : false;

					StorySlug slug = addSlug(slugs.Count, missionData, complete, inProgress);
					
					// set the cell index of the in-progress episode, if there is one
					// Checking if the in progress mission is the tutorial mission since doing a HasInProgressStoryGame check doesn't work
					// this is because its always true even if the mission is just completed.
					if (missionData.Guid == inProgressId)
					{
						newSlugIndex = slug.Index;
					}
					else if (missionData.Guid != MissionDatabase.Tutorial001Guid && inProgress)
					{
						newSlugIndex = slug.Index;
					}
				}
			}

			// show the view
			StorySlugScrollView.Show(true);

			// set the current slug
			if (newSlugIndex >= 0)
			{
				// The scroll happens after the view is shown.
				StorySlugScrollView.ScrollTo(newSlugIndex, false);
			}
			updatePlayButton();

			// Without a current cell, the title and synopsis keep whatever the previous setup
			// wrote.
			if (current >= 0)
			{
				MissionData missionData = getCurrentMissionData();
				if (XDebug.Verify(missionData != null))
				{
					updateEpisode(missionData);
				}
			}

			// Set the button states
			if (XDebug.Verify(PrevChapterButton != null))
			{
				// A button is disabled when no visible chapter with episodes exists in that
				// direction. Its click action is set again on every setup.
				PrevChapterButton.Interactable = getPrevOrNextChapter(-1) >= 0;
				PrevChapterButton.SetClickAction(onClickPrevChapter);
			}

			if (XDebug.Verify(NextChapterButton != null))
			{
				NextChapterButton.Interactable = getPrevOrNextChapter(1) >= 0;
				NextChapterButton.SetClickAction(onClickNextChapter);
			}
		}
		
		private void updatePlayButton()
		{
		}

		/// <summary>
		/// The first click on a slug that is not current only scrolls to it. Only a click on the
		/// current slug, and only if that slug is available, launches a mission.
		/// </summary>
		public void OnClickSlug(StorySlug slug)
		{
			if (slug != null && slug != currentSlug)
			{
				StorySlugScrollView.ScrollTo(slug.Index, false);
			}
			else if (slug != null && slug.Available)
			{
				MissionData inProgressMissionData = ClientController.Instance.GetStoryGameInProgress();
				// A saved story game for this very mission is continued instead of starting the
				// mission afresh.
				if (inProgressMissionData != null && inProgressMissionData.Guid == slug.MissionData.Guid)
				{
					continueInProgressGame();
				}
				else
				{
					startMission(slug.MissionData.Guid);
				}
			}
		}

		/// <summary>
		/// Returns the index of the first chapter that is neither hidden nor dev-only and has at
		/// least one episode, or -1 if none qualifies.
		/// </summary>
		private static int getFirstChapter()
		{
			for (int i = 0; i < WorldDatabase.Instance.Chapters.Count; ++i)
			{
				ChapterData chapter = WorldDatabase.Instance.Chapters[i];
				if (XDebug.Verify(chapter != null) && !chapter.Hide && !chapter.DevOnly)
				{
					if (XDebug.Verify(chapter.Episodes != null && chapter.Episodes.Count > 0))
					{
						return i;
					}
				}
			}
			return -1;
		}

		private int getPrevOrNextChapter(int direction)
		{
			// Direction is -1 or 1. The walk starts next to the current chapter and skips
			// unplayable chapters. For example, from chapter 3, with chapter 2 hidden and chapter
			// 1 playable, direction -1 returns 1.
			for (int i = chapter + direction; i >= 0 && i < WorldDatabase.Instance.Chapters.Count; i += direction)
			{
				ChapterData c = WorldDatabase.Instance.Chapters[i];
				if (XDebug.Verify(c != null) && !c.Hide && !c.DevOnly)
				{
					if (XDebug.Verify(c.Episodes != null && c.Episodes.Count > 0))
					{
						return i;
					}
				}
			}
			return -1;
		}

		private void onClickPrevChapter()
		{
			int prevChapter = getPrevOrNextChapter(-1);
			if (!XDebug.Verify(prevChapter >= 0))
			{
				PrevChapterButton.Interactable = false;
				return;
			}

			// Set the chapter
			chapter = prevChapter;

			setup();
		}

		private void onClickNextChapter()
		{
			int nextChapter = getPrevOrNextChapter(1);
			if (!XDebug.Verify(nextChapter >= 0))
			{
				PrevChapterButton.Interactable = false;
				return;
			}
			chapter = nextChapter;
			setup();
		}

		public void Hide(bool popped, bool immediate)
		{
			// The popped flag is passed through so the load-in panel's modal state is either
			// cleared or suppressed before the panel itself hides.
			ClientController.ClearOrSuppressModalStateForPanel(ModalState.MainMenuLoadInPanel, instance, popped);
			base.Hide(immediate);
		}

		public override void Show(bool immediate = false, object param = null)
		{
			base.Show(immediate, param);

			chapter = ClientController.Instance.CurrentScene != null ? ClientController.Instance.CurrentScene.IntValue : 0;
			// A scene value of 0 or less, or no current scene at all, falls back to the first
			// playable chapter.
			if (chapter <= 0)
			{
				chapter = getFirstChapter();
			}
			
			setup();
		}

		private StorySlug addSlug(int index, MissionData missionData, bool complete, bool inprogress)
		{
			if (!XDebug.Verify(StorySlugPrefab != null))
			{
				return null;
			}

			// The view creates the slug from the prefab, and Init then gives it this panel, its
			// index and its mission status.
			StorySlug slug = StorySlugScrollView.AddSlug(StorySlugPrefab);
			slug.Init(this, index, missionData, complete, inprogress);
			return slug;
		}

		private void onCurrentSlugChanged()
		{
			StorySlug slug = currentSlug;
			if (slug != null)
			{
				updateEpisode(slug.MissionData);
			}

			updatePlayButton();
		}

		private void startMission(GUID missionGuid)
		{
			// The mission begins only if the warning callback reports that the player chose to
			// continue. The current chapter is passed along with the mission.
			ShowCoinLimitWarningIfNeeded(missionGuid, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, (bool continueAnyway) =>
			{
				if (continueAnyway)
				{
					ClientController.Instance.BeginStoryMission(missionGuid, chapter);
				}
			});
		}

		private void continueInProgressGame()
		{
			ShowCoinLimitWarningIfNeeded(ClientController.Instance.GetStoryGameInProgress(), SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, (bool continueAnyway) =>
			{
				if (continueAnyway)
				{
					// After the saved game resumes, the play button state is refreshed.
					ClientController.Instance.ContinueSavedGame(() => { updatePlayButton(); });
				}
			});
		}

		public static void ShowCoinLimitWarningIfNeeded(GUID missionGuid, Transform parent, Action<bool> callback)
		{
			MissionData missionData;
			// A valid GUID is looked up in the world database. Otherwise the first in-progress
			// mission from the player's data is used instead.
			if (missionGuid.IsValid)
			{
				missionData = WorldDatabase.Instance.GetMission(missionGuid);
			}
			else
			{
				missionData = ClientController.Instance.PlayerData?.Missions?.GetFirstInProgress(true);
			}
			ShowCoinLimitWarningIfNeeded(missionData, parent, callback);
		}

		public static void ShowCoinLimitWarningIfNeeded(MissionData missionData, Transform parent, Action<bool> callback)
		{
			int goldRewardMax = 0;
			ClientController.Instance.GetStoryGameInProgress();
			// The reward maximum stays 0 unless the mission is known and the player's missions
			// report it as not complete. If the player data or missions are null, the comparison
			// yields null rather than false, so it also stays 0.
			if (missionData != null && ClientController.Instance.PlayerData?.Missions?.IsComplete(missionData.Guid) == false)
			{
				goldRewardMax = CoinLimitWarning.CalculateGoldRewardMax(missionData.Rewards);
			}
			CoinLimitWarning.ShowIfNeeded(goldRewardMax, parent, callback);
		}

		private void updateEpisode(MissionData missionData)
		{
			// set episode title and synopsis
			if (XDebug.Verify(EpisodeTitle != null))
			{
				// A null mission clears both texts. Otherwise the mission's name and synopsis are
				// treated as localization keys.
				EpisodeTitle.text = missionData != null ? Localization.Get(missionData.Name) : string.Empty;
			}
			if (XDebug.Verify(EpisodeSynopsis != null))
			{
				EpisodeSynopsis.text = missionData != null ? Localization.Get(missionData.Synopsis) : string.Empty;
			}
		}
	}
}
