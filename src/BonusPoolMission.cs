/*
 * Shows the player's daily bonus pools: a coin total plus progress rows for the PvE, PvP and
 * persistent pools, with a hover tooltip. While enabled, it listens for changes to four bonus
 * properties on the ClientController. Each change re-runs updateDisplay, which refreshes every row
 * and fires the animator's Update trigger only if some text changed. Pointer enter and exit set
 * isPointerOver, and updateTooltipShowing acts only when that differs from the shown state, so
 * repeated events don't stack tooltips.
 */
namespace BrisaTec.Ccg
{
	using UnityEngine;
	using UnityEngine.UI;
	using UnityEngine.EventSystems;
    using BrisaTec.Util;

	public class BonusPoolMission : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler 
	{
        /// <summary>
        /// This localization key is formatted with the earned amount and shared by all three
        /// completed texts.
        /// </summary>
        const string completedKey = "BonusPool_Completed";

        public Text CoinText;
        public ProgressBar CommonProgress;
        public Text CommonCompletedText;
        public ProgressBar PvpProgress;
        public Text PvpCompletedText;
        public Text StarterText;
        public ProgressBar StarterProgress;
        public Text StarterCompletedText;
        public Animator Animator;

        private bool isPointerOver;
        /// <summary>
        /// Records whether this object has asked TooltipManager to show its tooltip, so show and
        /// hide calls stay paired.
        /// </summary>
        private bool isTooltipShowing;

        void OnEnable()
        {
            // firstUpdate suppresses the Update trigger, so enabling the panel does not play the
            // change animation.
            updateDisplay(firstUpdate : true);
            ClientController clientController = GlobalSingleton<ClientController>.Instance;
            clientController.RegisterPropertyChangeHandler(Property.PveBonusEarnedToday, propertyChangeHandler);
            clientController.RegisterPropertyChangeHandler(Property.PvpBonusEarnedToday, propertyChangeHandler);
            clientController.RegisterPropertyChangeHandler(Property.PersistentBonusEarnedToday, propertyChangeHandler);
            clientController.RegisterPropertyChangeHandler(Property.PersistentBonus, propertyChangeHandler);
        }

        void OnDisable()
        {
            // This is skipped once the application has quit, so shutdown does not reach into the
            // ClientController singleton.
            if (!ClientController.HasApplicationQuit)
            {
                ClientController clientController = GlobalSingleton<ClientController>.Instance;
                clientController.UnregisterPropertyChangeHandler(Property.PveBonusEarnedToday, propertyChangeHandler);
                clientController.UnregisterPropertyChangeHandler(Property.PvpBonusEarnedToday, propertyChangeHandler);
                clientController.UnregisterPropertyChangeHandler(Property.PersistentBonusEarnedToday, propertyChangeHandler);
                clientController.UnregisterPropertyChangeHandler(Property.PersistentBonus, propertyChangeHandler);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            isPointerOver = true;
            updateTooltipShowing();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            isPointerOver = false;
            updateTooltipShowing();
        }

        private void updateTooltipShowing()
        {
            if (isPointerOver && !isTooltipShowing)
            {
                isTooltipShowing = true;
                // The callback sizes the tooltip to width 350 and fills it with the hint text,
                // formatted with the PvE and PvP per-day settings.
                TooltipManager<UITooltip>.ShowTooltip(
                    gameObject,
                    new Vector3(220f, 0, -1f),
                    tooltip => {
                        tooltip.SetPreferredSize(width : 350);
                        string text = Localization.GetFormatted("Hint_BonusPoolDetail", ClientController.Instance.GameSettings.PveBonusPerDay, ClientController.Instance.GameSettings.PvpBonusPerDay);
                        return tooltip.SetValues(text, TextAnchor.MiddleCenter);
                    });
            }
            else if (!isPointerOver && isTooltipShowing)
            {
                isTooltipShowing = false;
                TooltipManager<UITooltip>.HideTooltip(gameObject);
            }
        }

        /// <summary>
        /// The property and value are ignored, and any of the four registered changes triggers a
        /// full redisplay.
        /// </summary>
        public void propertyChangeHandler(Property property, int value)
        {
            updateDisplay(firstUpdate : false);
        }

        public void updateDisplay(bool firstUpdate)
        {
            bool wasUpdated = false;
            GameSettings gameSettings = ClientController.Instance.GameSettings;
            PlayerData playerData = ClientController.Instance.PlayerData;

            int persistentBonus = playerData.PersistentBonus + playerData.PersistentBonusEarnedToday;
            // Each daily pool counts as the larger of its cap and today's earnings, plus the
            // persistent amount. Example: a PvE cap of 50 with 20 earned, a PvP cap of 30 with 40
            // earned, and PersistentBonus 10 plus 5 earned today give 50 + 40 + 15 = 105.
            int totalBonus = System.Math.Max(playerData.PveBonusEarnedToday, gameSettings.PveBonusPerDay) + System.Math.Max(playerData.PvpBonusEarnedToday, gameSettings.PvpBonusPerDay) + persistentBonus;

            string coinText = totalBonus.ToString();
            // wasUpdated collects whether any displayed text changed; bar values and visibility
            // are not compared.
            wasUpdated |= CoinText.text != coinText;
            CoinText.text = coinText;

            int commonMax = gameSettings.PveBonusPerDay;
            int commonCurrent = playerData.PveBonusEarnedToday;
            // A pool is complete once earnings reach the cap, and then the bar hides and the
            // completed text shows instead. A cap of 0 counts as complete at once.
            bool isCommonCompleted = commonCurrent >= commonMax;
            CommonProgress.gameObject.SetActive(!isCommonCompleted);
            CommonProgress.MaximumValue = commonMax;
            CommonProgress.CurrentValue = commonCurrent; 
            CommonCompletedText.gameObject.SetActive(isCommonCompleted);
            string commonCompletedText = Localization.GetFormatted(completedKey, commonCurrent);
            wasUpdated |= CommonCompletedText.text != commonCompletedText;
            CommonCompletedText.text = commonCompletedText;

            int pvpMax = gameSettings.PvpBonusPerDay;
            int pvpCurrent = playerData.PvpBonusEarnedToday;
            bool isPvpCompleted = pvpCurrent >= pvpMax;
            PvpProgress.gameObject.SetActive(!isPvpCompleted);
            PvpProgress.MaximumValue = pvpMax;
            PvpProgress.CurrentValue = pvpCurrent; 
            PvpCompletedText.gameObject.SetActive(isPvpCompleted);
            string pvpCompletedText = Localization.GetFormatted(completedKey, pvpCurrent);
            wasUpdated |= PvpCompletedText.text != pvpCompletedText;
            PvpCompletedText.text = pvpCompletedText;

            int starterMax = persistentBonus;
            // The starter row appears only when there is some persistent bonus. starterMax
            // includes today's persistent earnings, so PersistentBonus 10 with 5 earned today
            // shows 5 of 15.
            bool hasStarter = starterMax > 0;
            StarterText.gameObject.SetActive(hasStarter);
            int starterCurrent = playerData.PersistentBonusEarnedToday;
            bool isStarterCompleted = starterCurrent >= starterMax;
            StarterProgress.gameObject.SetActive(hasStarter && !isStarterCompleted);
            StarterProgress.MaximumValue = starterMax;
            StarterProgress.CurrentValue = starterCurrent; 
            StarterCompletedText.gameObject.SetActive(hasStarter && isStarterCompleted);
            string starterCompletedText = Localization.GetFormatted(completedKey, starterCurrent);
            wasUpdated |= StarterCompletedText.text != starterCompletedText;
            StarterCompletedText.text = starterCompletedText;

            if (wasUpdated && !firstUpdate)
            {
                Animator.SetTrigger("Update");
            }
        }
	}
}
