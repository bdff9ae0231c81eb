/*
 * Reports update status by asking AppUpdater about the boom application type with this build's
 * version and the given culture; the constructor only forwards its dependencies to the base page.
 */
using System;
using Common.Advertising;
using SolraVio.Downloader.UI.Properties;
using FmUpdater;

namespace SolraVio.Downloader.UI.ViewModels
{
	public class UpdatePageBoom : Common.Advertising.Pages.ViewModel.UpdatePageRealBase
	{
		public UpdatePageBoom(IUpdateStatisticsSender statisticsSender, Common.ApplicationSettings applicationSettings, GAnalytics.GAnalytics.AnalyticsCollectorBase analyticsCollector)
			:base(statisticsSender, applicationSettings, analyticsCollector)
		{
		}

		protected override UpdateStatus GetUpdateStatus(System.Globalization.CultureInfo culture)
		{
			// The version sent comes from the assembly containing this class.
			return AppUpdater.CheckForUpdate(FmUpdater.AppType.boom,
				System.Reflection.Assembly.GetExecutingAssembly().GetName().Version, culture);

		}	
	}
}
