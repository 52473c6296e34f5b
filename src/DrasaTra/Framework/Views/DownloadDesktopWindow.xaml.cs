using Data.Standard.Models;
using Data.Standard.Services;
using System;
using System.Windows;

namespace DrasaTra.Framework.Views
{
	/// <summary>
	/// Interaction logic for DownloadDesktopWindow.xaml
	/// </summary>
	public partial class DownloadDesktopWindow : Window
	{
		private readonly ISeldavexDesktopService _seldavexDesktopService;

		public DrasaTraSettings Settings { get; set; }

		/// <summary>
		/// What made the download fail, for the window's opener; null when it succeeded.
		/// </summary>
		public Exception Exception { get; private set; }

		public DownloadDesktopWindow(ISeldavexDesktopService seldavexDesktopService)
		{
			this.InitializeComponent();

			_seldavexDesktopService = seldavexDesktopService;

			lVersion.Text = SeldavexLauncherUtilities.GetRunningVersion().ToString();

			Loaded += DownloadDesktopWindow_Loaded;
		}

		private void DownloadDesktopWindow_Loaded(object sender, RoutedEventArgs e)
		{
			this.DownloadDesktop(this.Settings);
		}

		/// <summary>
		/// Starts from Loaded, so Settings must be set before the window is shown. The window
		/// closes itself once the download task finishes or fails.
		/// </summary>
		private async void DownloadDesktop(DrasaTraSettings settings)
		{
			var progress = new ProgressWithText<float>("Downloading desktop");
			progress.ProgressChanged += Progress_ProgressChanged;

			try
			{
				await _seldavexDesktopService.DownloadSeldavexDesktop(settings, progress, default);
			}
			catch (Exception ex)
			{
				this.Exception = ex;
			}

			this.Close();
		}

		private void Progress_ProgressChanged(object sender, float e)
		{
			try
			{
				// Only a ProgressWithText sender carries a label; any other sender still moves the
				// bar.
				if (sender is ProgressWithText<float> progress)
				{
					lProgressAction.Text = progress.ProgressText;
				}

				// The reported value is a fraction, so 0.42 shows as 42 on the bar.
				dwnProgress.Value = e * 100.0f;
			}
			catch
			{
			}
		}
	}
}
