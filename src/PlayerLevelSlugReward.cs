/*
 * Drives one reward cell on a level-reward slug. Each of the four setters shows one visual (an
 * icon with a count socket, a plain second icon, a portrait texture or an emote texture), hides
 * the others, and stores the owning slug plus the reward's index in its LevelRewards. On hover,
 * OnPointerEnter fetches that reward back through getReward and picks a tooltip prefab by reward
 * type, positions it at an offset of (150, 0) from the cell via Geometry.TransformPoint into
 * TooltipParent's space, and fills it with localized text and sometimes an image. OnPointerExit
 * hides the tooltip under TooltipParent. A setter must have stored a slug before any pointer
 * event, because TooltipParent dereferences it.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
  public class PlayerLevelSlugReward : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    public RawImage Portrait;
    public RawImage Emote;
    public Image Icon2;
    public Image Icon;
    public Image CountSocket;
    public Text Count;

    /// <summary>
    /// Written only by the setters, after their first required-reference check passes; getReward
    /// and TooltipParent read them back on hover.
    /// </summary>
    private BaseRewardSlug slug;
    private int rewardIndex;

    /// <summary>
    /// Forwards the stored slug's parent, so it only works once a setter has stored a slug.
    /// </summary>
    public RectTransform TooltipParent { get { return slug.TooltipParent; } }
    /// <summary>
    /// Count variant: Icon, Count, CountSocket and the sprite are required, and if any is missing
    /// the whole cell is hidden and false returned before slug or index are stored. Gray dims the
    /// icon to Color.gray, otherwise white.
    /// </summary>
    public bool SetReward(BaseRewardSlug slug, int rewardIndex, Sprite icon, int value, Color rewardSocketColor, bool gray) {
      if (!XDebug.Verify(Icon != null && Count != null && CountSocket != null && icon != null)) {
        gameObject.SetActive(false);
        return false;
      }

      this.slug = slug;
      this.rewardIndex = rewardIndex;

      // The other visuals are hidden only when all three references exist; if one is missing, none
      // of them are hidden.
      if (XDebug.Verify(Portrait != null && Emote != null && Icon2 != null)) {
        MonoBehaviourUtil.SetGameObjectActive(Portrait, false);
        MonoBehaviourUtil.SetGameObjectActive(Emote, false);
        MonoBehaviourUtil.SetGameObjectActive(Icon2, false);
      }

      gameObject.SetActive(true);
      CountSocket.gameObject.SetActive(true);
      CountSocket.color = rewardSocketColor;
      // The number goes through Localization.GetFormattedNumber rather than ToString, so its
      // formatting follows the localization layer.
      Count.text = Localization.GetFormattedNumber(value);
      Icon.gameObject.SetActive(true);
      Icon.sprite = icon;
      Icon.color = gray ? Color.gray : Color.white;
      return true;
    }

    /// <summary>
    /// Countless variant using Icon2: only Icon2 and the sprite are required. Count's text is left
    /// untouched, and only its CountSocket is hidden.
    /// </summary>
    public bool SetReward(BaseRewardSlug slug, int rewardIndex, Sprite icon, bool gray) {
      if (!XDebug.Verify(Icon2 != null && icon != null)) {
        gameObject.SetActive(false);
        return false;
      }

      this.slug = slug;
      this.rewardIndex = rewardIndex;

      if (XDebug.Verify(Portrait != null && Emote != null && CountSocket != null && Icon != null)) {
        MonoBehaviourUtil.SetGameObjectActive(Icon, false);
        MonoBehaviourUtil.SetGameObjectActive(Portrait, false);
        MonoBehaviourUtil.SetGameObjectActive(Emote, false);
        MonoBehaviourUtil.SetGameObjectActive(CountSocket, false);
      }

      gameObject.SetActive(true);
      Icon2.gameObject.SetActive(true);
      Icon2.sprite = icon;
      Icon2.color = gray ? Color.gray : Color.white;
      return true;
    }

    /// <summary>
    /// A missing Portrait or an invalid GUID returns false without changing the cell's active
    /// state, unlike the icon setters, which hide the cell.
    /// </summary>
    public bool SetPortraitReward(BaseRewardSlug slug, int rewardIndex, GUID guid, bool gray) {
      if (!XDebug.Verify(Portrait != null && guid != GUID.Invalid)) { return false; }
      this.slug = slug;
      this.rewardIndex = rewardIndex;

      if (XDebug.Verify(CountSocket != null && Emote != null && Icon != null && Icon2 != null)) {
        CountSocket.gameObject.SetActive(false);
        MonoBehaviourUtil.SetGameObjectActive(Emote, false);
        Icon.gameObject.SetActive(false);
        Icon2.gameObject.SetActive(false);
      }

      // By this point slug, index and the hiding of other visuals are already applied. A failed
      // texture load hides only Portrait.
      var texture = CardUtil.LoadTexture(guid, ArtTextureQuality.Default);
      if (!XDebug.Verify(texture != null)) {
        Portrait.gameObject.SetActive(false);
        return false;
      }

      gameObject.SetActive(true);
      Portrait.gameObject.SetActive(true);
      Portrait.texture = texture;
      Portrait.color = gray ? Color.gray : Color.white;
      return true;
    }

    /// <summary>
    /// Mirrors SetPortraitReward for the Emote image, hiding Portrait instead of Emote.
    /// </summary>
    public bool SetEmoteReward(BaseRewardSlug slug, int rewardIndex, GUID guid, bool gray) {
      if (!XDebug.Verify(Emote != null && guid != GUID.Invalid)) { return false; }
      this.slug = slug;
      this.rewardIndex = rewardIndex;

      if (XDebug.Verify(CountSocket != null && Portrait != null && Icon != null && Icon2 != null)) {
        CountSocket.gameObject.SetActive(false);
        MonoBehaviourUtil.SetGameObjectActive(Portrait, false);
        Icon.gameObject.SetActive(false);
        Icon2.gameObject.SetActive(false);
      }

      var texture = CardUtil.LoadTexture(guid, ArtTextureQuality.Default);
      if (!XDebug.Verify(texture != null)) {
        Emote.gameObject.SetActive(false);
        return false;
      }

      gameObject.SetActive(true);
      Emote.gameObject.SetActive(true);
      Emote.texture = texture;
      Emote.color = gray ? Color.gray : Color.white;
      return true;
    }

    /// <summary>
    /// Checks in order: tooltip parent, the stored reward, then this cell's RectTransform. Any
    /// failure ends the hover with no tooltip.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData) {
      if (!XDebug.Verify(TooltipParent != null)) { return; }

      var reward = getReward();
      if (!XDebug.Verify(reward != null)) { return; }

      var rect = transform.GetComponent<RectTransform>();
      if (!XDebug.Verify(rect != null)) { return; }

      switch (reward.type) {
        case Rewards.Type.Gold: {
            if (!XDebug.Verify(GameDatabase.UiData.RewardCoinTooltipPrefab != null)) { break; }

            // For currency rewards the amount is read from iValue and captured by the fill
            // callback passed to ShowTooltip.
            var amount = reward.value.iValue;
            var pos = BrisaTec.Util.Geometry.TransformPoint(rect, Camera.main, new Vector2(150f, 0f), TooltipParent);
            TooltipManager<UITooltip>.ShowTooltip(TooltipParent.gameObject, pos, GameDatabase.UiData.RewardCoinTooltipPrefab, "coin", tooltip => {
              return tooltip.SetValues(Localization.GetFormatted("reward_tooltip_coins", amount));
            });

            break;
          }
        case Rewards.Type.Essence: {
            if (!XDebug.Verify(GameDatabase.UiData.RewardEssenceTooltipPrefab != null)) { break; }
            var amount = reward.value.iValue;
            var pos = BrisaTec.Util.Geometry.TransformPoint(rect, Camera.main, new Vector2(150f, 0f), TooltipParent);
            TooltipManager<UITooltip>.ShowTooltip(TooltipParent.gameObject, pos, GameDatabase.UiData.RewardEssenceTooltipPrefab, "essence", tooltip => {
              return tooltip.SetValues(Localization.GetFormatted("reward_tooltip_essence", amount));
            });

            break;
          }
        case Rewards.Type.Item: {
            // Item rewards carry the item GUID in ulValue and the count in iValue. A count of zero
            // or less shows nothing, and only booster items get a tooltip.
            var itemGuid = new GUID(reward.value.ulValue);
            var count = reward.value.iValue;
            if (count <= 0) { break; }

            if (Item.IsBooster(itemGuid)) {
              if (!XDebug.Verify(GameDatabase.UiData.RewardPackTooltipPrefab != null)) { break; }
              var pos = BrisaTec.Util.Geometry.TransformPoint(rect, Camera.main, new Vector2(150f, 0f), TooltipParent);
              var prefab = GameDatabase.UiData.RewardPackTooltipPrefab as UITooltip;
              TooltipManager<UITooltip>.ShowTooltip(TooltipParent.gameObject, pos, prefab, "pack", tooltip => {
                // A count of 1 picks "reward_tooltip_pack"; a count of 3 picks
                // "reward_tooltip_packs", with the count passed as the format argument.
                var strKey = count == 1 ? "reward_tooltip_pack" : "reward_tooltip_packs";
                return tooltip.SetValues(Localization.GetFormatted(strKey, count));
              });
            }
            break;
          }
        case Rewards.Type.PlayerModifier: {
            if (!XDebug.Verify(GameDatabase.UiData.RewardRelicTooltipPrefab != null)) { break; }
            var guid = new GUID(reward.value.ulValue);
            if (!XDebug.Verify(guid != GUID.Invalid)) { break; }

            var relicData = MTSingleton<CardDatabase>.Instance.GetCardData(guid);
            // Only Path or Power card data is accepted, and that type later selects the path or
            // power wording.
            if (!XDebug.Verify(relicData != null && (relicData.type == CardType.Path || relicData.type == CardType.Power))) { break; }

            var icon = PathIcon.LoadIcon(guid);
            if (!XDebug.Verify(icon != null)) { break; }

            var pos = BrisaTec.Util.Geometry.TransformPoint(rect, Camera.main, new Vector2(150f, 0f), TooltipParent);
            var prefab = GameDatabase.UiData.RewardRelicTooltipPrefab as UITooltip;
            TooltipManager<UITooltip>.ShowTooltip(TooltipParent.gameObject, pos, prefab, "relic", tooltip => {
              var rewardTooltip = tooltip as RewardTooltip;
              // The relic prefab must be a RewardTooltip, since that type takes an icon as well as
              // text; otherwise the callback returns false.
              if (!XDebug.Verify(rewardTooltip != null)) { return false; }

              var typeKey = relicData.type == CardType.Path ? "reward_tooltip_path" : "reward_tooltip_power";
              var relicName = Localization.Get(relicData.name);
              return rewardTooltip.SetValues(icon, Localization.GetFormatted(typeKey, relicName));
            });
            break;
          }
        case Rewards.Type.Portrait: {
            // Requires Portrait to be active itself, because the tooltip reuses Portrait.texture
            // as loaded by SetPortraitReward instead of loading it again.
            if (!XDebug.Verify(Portrait.gameObject.activeSelf && GameDatabase.UiData.RewardPortraitTooltipPrefab != null)) { break; }
            var guid = new GUID(reward.value.ulValue);
            var portraitData = MTSingleton<WorldDatabase>.Instance.GetPlayerPortrait(guid);
            if (!XDebug.Verify(portraitData != null && !string.IsNullOrEmpty(portraitData.Name))) { break; }

            var pos = BrisaTec.Util.Geometry.TransformPoint(rect, Camera.main, new Vector2(150f, 0f), TooltipParent);
            var prefab = GameDatabase.UiData.RewardPortraitTooltipPrefab as UITooltip;
            TooltipManager<UITooltip>.ShowTooltip(TooltipParent.gameObject, pos, prefab, "portrait", tooltip => {
              var rewardTooltipRaw = tooltip as RewardTooltipRaw;
              if (!XDebug.Verify(rewardTooltipRaw != null)) { return false; }

              return rewardTooltipRaw.SetValues(Portrait.texture, Localization.GetFormatted("reward_tooltip_portrait", Localization.Get(portraitData.Name)));
            });

            break;
          }
        case Rewards.Type.Cardback: {
            if (!XDebug.Verify(GameDatabase.UiData.RewardCardbackTooltipPrefab != null)) { break; }
            var guid = new GUID(reward.value.ulValue);
            var cardbackData = MTSingleton<WorldDatabase>.Instance.GetCardback(guid);
            // Name and File must both be non-empty. File is loaded as the texture inside the
            // callback, and a Background cardback uses the material wording while any other type
            // uses the trim wording.
            if (!XDebug.Verify(cardbackData != null && !string.IsNullOrEmpty(cardbackData.Name) && !string.IsNullOrEmpty(cardbackData.File))) { break; }

            var pos = BrisaTec.Util.Geometry.TransformPoint(rect, Camera.main, new Vector2(150f, 0f), TooltipParent);
            var prefab = GameDatabase.UiData.RewardCardbackTooltipPrefab as UITooltip;
            TooltipManager<UITooltip>.ShowTooltip(TooltipParent.gameObject, pos, prefab, "cardback", tooltip => {
              var rewardTooltipRaw = tooltip as RewardTooltipRaw;
              if (!XDebug.Verify(rewardTooltipRaw != null)) { return false; }

              var texture = CardUtil.LoadTexture(cardbackData.File);
              string formatKey = cardbackData.Type == CardbackType.Background ? "reward_tooltip_material" : "reward_tooltip_trim";
              return rewardTooltipRaw.SetValues(texture, Localization.GetFormatted(formatKey, Localization.Get(cardbackData.Name)));
            });
            break;
          }
        case Rewards.Type.Emote: {
            if (!XDebug.Verify(GameDatabase.UiData.RewardEmoteTooltipPrefab != null)) { break; }
            var guid = new GUID(reward.value.ulValue);
            var emoteData = MTSingleton<WorldDatabase>.Instance.GetEmote(guid);
            // The emote needs a key and a valid icon GUID. The tooltip shows Emote.texture set by
            // SetEmoteReward and formats text from LocalizedKey.
            if (!XDebug.Verify(emoteData != null && !string.IsNullOrEmpty(emoteData.Key) && emoteData.Icon != GUID.Invalid)) { break; }

            var pos = BrisaTec.Util.Geometry.TransformPoint(rect, Camera.main, new Vector2(150f, 0f), TooltipParent);
            var prefab = GameDatabase.UiData.RewardEmoteTooltipPrefab as UITooltip;
            TooltipManager<UITooltip>.ShowTooltip(TooltipParent.gameObject, pos, prefab, "emote", tooltip => {
              var rewardTooltipRaw = tooltip as RewardTooltipRaw;
              if (!XDebug.Verify(rewardTooltipRaw != null)) { return false; }

              return rewardTooltipRaw.SetValues(Emote.texture, Localization.GetFormatted("reward_tooltip_emote", emoteData.LocalizedKey));
            });
            break;
          }
        case Rewards.Type.ScheduledWildCard: {
            if (!XDebug.Verify(GameDatabase.UiData.RewardWildTooltipPrefab != null)) { break; }
            var count = reward.value.iValue;
            CardSet set;
            CardRarity rarity;
            int rewardedCollByte;
            // The reward must unpack into a set and rarity, and the count must lie in 0 to 4
            // inclusive; 5 or -1 shows nothing.
            if (!XDebug.Verify(Rewards.UnpackScheduledWildCard(reward, out set, out rarity, out rewardedCollByte) && count >= 0 && count <= 4)) { break; }

            var pos = BrisaTec.Util.Geometry.TransformPoint(rect, Camera.main, new Vector2(150f, 0f), TooltipParent);
            var prefab = GameDatabase.UiData.RewardWildTooltipPrefab as UITooltip;
            TooltipManager<UITooltip>.ShowTooltip(TooltipParent.gameObject, pos, prefab, "wild", tooltip => {
              var rewardTooltip = tooltip as RewardTooltip;
              if (!XDebug.Verify(rewardTooltip != null)) { return false; }

              // The icon is fetched for the unpacked set and rarity with ManaType.Clear.
              var setIcon = GameDatabase.Instance.GetWildCardIcon(set, rarity, ManaType.Clear);
              var formatKey = count == 1 ? "reward_tooltip_wild" : "reward_tooltip_wilds";
              // Rarity names come from keys built from the enum's integer value, so rarity value 2
              // looks up "Rarity2".
              var rareKey = Localization.Get("Rarity" + (int)rarity);
              return rewardTooltip.SetValues(setIcon, Localization.GetFormatted(formatKey, rareKey, count));
            });
            break;
          }
        // Types with no tooltip handling are only logged.
        default: {
            XDebug.Log(string.Format("OnPointerEnter: {0}", reward.type));
            break;
          }
      }
    }

    /// <summary>
    /// Hides whatever tooltip is shown under TooltipParent, regardless of which reward type opened
    /// it.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData) {
      if (!XDebug.Verify(TooltipParent != null)) { return; }
      TooltipManager<UITooltip>.HideTooltip(TooltipParent.gameObject);
    }

    /// <summary>
    /// Returns null when no slug is stored or the index falls outside LevelRewards. With 5 rewards,
    /// indices 0 to 4 are returned and index 5 gives null.
    /// </summary>
    private Rewards.Reward getReward() {
      if (!XDebug.Verify(slug != null)) { return null; }

      var rewards = slug.LevelRewards;
      if (!XDebug.Verify(rewards != null && rewardIndex >= 0 && rewardIndex < rewards.Count)) { return null; }

      return rewards[rewardIndex];
    }
  }
}
