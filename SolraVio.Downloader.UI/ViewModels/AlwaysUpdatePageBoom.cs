/*
 * Simulates an update check that always succeeds: after a six-second background wait it flags
 * itself updated and raises the advertising update, while culture-based status always says show
 * and showing or hiding does nothing.
 */
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using Common.Advertising;
using FmUpdater;


namespace SolraVio.Downloader.UI.ViewModels
{
	public class AlwaysUpdatePageBoom: UpdatePageBoom
	{
		private bool _isUpdated;

		public AlwaysUpdatePageBoom(): base(new DummyUpdateStatisticsSender(), null, null) {

		}

		protected override UpdateStatus GetUpdateStatus(CultureInfo culture) {
			return UpdateStatus.Show;
		}

		/// <summary>
		/// Stays false until the delayed check completes.
		/// </summary>
		public override bool NeedToShow() {
			return _isUpdated;
		}

		public override void StartUpdateCheck() {
			var workerT = new BackgroundWorker();
			workerT.DoWork += (sender, args) => Thread.Sleep(6000);
			// Runs after the sleep finishes, so the flag and notification appear six seconds after
			// the check starts.
			workerT.RunWorkerCompleted += (sender, args) => {
				_isUpdated = true;
				OnUpdateAdvertising();
			};
			workerT.RunWorkerAsync();
		}

		public override void Show()
		{
		}

		public override void UnShow()
		{
		}
	}
}
