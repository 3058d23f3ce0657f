/*
 * Holds the fixed text for an about view. The program title is built from the entry assembly's
 * version.
 */
namespace TorteVo.Client
{
	using System.Diagnostics;
	using System.Reflection;

	internal class AboutModel
	{
		public AboutModel()
		{
			this.Program = string.Format("Ixvimex: Карты тахографа [{0}]", Assembly.GetEntryAssembly().GetName().Version);
			this.Company = "2001–2014 Компания IXVIMEX";
			this.CompanyUrl = "http://www.zendaren.example/";
		}

		public string Company { get; private set; }

		public string Program { get; private set; }

		public string CompanyUrl { get; private set; }

		internal void BrowseCompanyUrl()
		{
			// Any failure to launch the address is swallowed, so this call never throws.
			try
			{
				ProcessStartInfo sInfo = new ProcessStartInfo(this.CompanyUrl);
				Process.Start(sInfo);
			}
			catch (System.Exception)
			{
			}
		}
	}
}
