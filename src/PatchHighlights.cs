/*
 * A panel that sets its background from a named framing's art texture and wires a button to open
 * the patch highlights web page. UpdateBackground runs on both Start and OnEnable. It records the
 * last applied name, so the texture is loaded again only when the name changes.
 */
namespace BrisaTec.Ccg
{
	using BrisaTec.Util;
	using UnityEngine;
	using UnityEngine.UI;

	public class PatchHighlights : XPanel
	{
		public string BackgroundFraming;
		public RawImage Background;
		public ProxyButton OpenFullPatchNotesLink;

		private string _backgroundFraming;

		protected override void Start()
		{
			base.Start();
			this.UpdateBackground();
			ProxyButton.VerifySetOpenUrl(this.OpenFullPatchNotesLink, () =>
			{
				return SiteConfig.Instance.GetWebsiteUrl(GlobalSingleton<ClientController>.Instance.GameSettings.PatchHighlightUrl);
			});
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			this.UpdateBackground();
		}

		private void UpdateBackground()
		{
			// Retries on the next frame until the asset bundle loader is instantiated.
			if (!GlobalSingleton<AssetBundleLoader>.IsInstantiated)
			{
				this.DoNextFrame(this.UpdateBackground);
			}
			else if (!string.IsNullOrEmpty(this.BackgroundFraming) && this._backgroundFraming != this.BackgroundFraming)
			{
				// The name is recorded before the GUID is checked, so an unknown name is not
				// looked up again on later enables.
				this._backgroundFraming = this.BackgroundFraming;
				GUID framingGUID = ArtDatabase.Instance.GetFramingGuidFromName(this.BackgroundFraming);
				if (framingGUID.IsValid && this.Background != null)
				{
					Texture2D product = CardUtil.LoadTexture(framingGUID, ArtTextureQuality.Default);
					if (product != null)
					{
						this.Background.texture = product;
						// The crop ratio is 1 divided by the card art inverse aspect ratio, which
						// gives the card art aspect ratio itself.
						this.Background.uvRect = ArtDatabase.Instance.GetUVRect(
							framingGUID,
							product,
							1f / GlobalSingleton<GameDatabase>.Instance.uiData.CardArtInverseAspectRatio);
					}
				}
			}
		}
	}
}
