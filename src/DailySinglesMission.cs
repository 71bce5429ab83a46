/*
 * Shows progress toward the daily-wins reward. It refreshes on enable and on each DailyWins
 * property change, and unregisters on disable unless the application has quit.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

public class DailySinglesMission : MonoBehaviour
{
	const string completedKey = "DailySingles_Completed";
	public Text CardsText;
	public ProgressBar Progress;
	public Text CompletedText;

	public Animator Animator;

	void OnEnable()
	{
		updateDisplay(true);

		GlobalSingleton<ClientController>.Instance.RegisterPropertyChangeHandler(Property.DailyWins, propertyChangeHandler);
	}

	void OnDisable()
	{
		if(!ClientController.HasApplicationQuit) {
			GlobalSingleton<ClientController>.Instance.UnregisterPropertyChangeHandler(Property.DailyWins, propertyChangeHandler);
		}
	}

	public void propertyChangeHandler(Property property, int value)
	{
		updateDisplay(false);
	}

	void updateDisplay(bool firstUpdate)
	{
		// Set when the label, maximum or current value differs from what was shown, compared
		// before each assignment; the Update trigger fires only for such changes after the first
		// refresh.
		bool animate = false;
		GameSettings settings = GlobalSingleton<ClientController>.Instance.GameSettings;
		PlayerData playerData = GlobalSingleton<ClientController>.Instance.PlayerData;
		string rewards = settings.DailyWinRewards.ToString();
		animate |= (CardsText.text != rewards);
		CardsText.text = rewards;

		// With 3 wins required and 3 wins, complete is true: the progress bar hides and the
		// completed text shows.
		bool complete = playerData.DailyWins >= settings.DailyWinRewards;

		Progress.gameObject.SetActive(!complete);
		
		animate |= (Progress.MaximumValue != settings.DailyWinRewards);
		Progress.MaximumValue = settings.DailyWinRewards;
		animate |= (Progress.CurrentValue != playerData.DailyWins);
		Progress.CurrentValue = playerData.DailyWins;

		CompletedText.gameObject.SetActive(complete);
		CompletedText.text = Localization.GetFormatted(completedKey, playerData.DailyWins);
		
		if (animate && !firstUpdate)
		{
			Animator.SetTrigger("Update");
		}
	}

}

}
