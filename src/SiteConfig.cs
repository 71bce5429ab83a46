/*
 * Holds site addresses and approved locales, served through a shared server instance or, in
 * standalone mode, a fresh default object.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class SiteConfig
	{
		static SiteConfig serverInstance;

		public string FrontendServerAddress = "frontend.cardgame.example";

		public string WebsiteBase = "https://www.cardgame.example";

		public string CdnBase = "https://www.cardgame.example";

		public string ApprovedLocales;

		public string GetWebsiteUrl(string path)
		{
			// Adds a scheme to WebsiteBase when it has none, then joins the path onto it.
			string schemePath = HttpUtil.PrefixWithHttpOrHttpsIfMissing(WebsiteBase);
			return HttpUtil.JoinPath(schemePath, path);
		}

		public static SiteConfig ServerInstance
		{
			get
			{
				return serverInstance;
			}

			set
			{
				serverInstance = value;
			}
		}

		public static SiteConfig Instance
		{
			get
			{
				// In standalone mode every read builds a new object with default values, so
				// changes to it are not kept. Otherwise the object set through ServerInstance is
				// returned, which is null until set.
				if (ClientController.Instance.IsStandAlone)
				{
					return new SiteConfig();
				}
				else
				{
					return ServerInstance;
				}
			}
		}
	}
}
