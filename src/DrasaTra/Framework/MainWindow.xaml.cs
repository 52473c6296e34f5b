/*
 * StartWindow drives everything from one async call. It shows the window, takes the installation
 * URI from the command line or from the remembered-installations dialog, awaits Launch and then
 * closes the window. Launch runs in a fixed order. It fetches settings, then either downloads,
 * verifies and starts a new launcher and stops there, or makes sure the desktop is present and
 * starts it. Errors from these steps propagate to StartWindow, which logs them and shows them in
 * an error dialog. Each dialog is resolved fresh from the service provider and shown modally, so
 * every step waits for the user.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using Data.Standard.Models;
using Data.Standard.Services;
using DrasaTra.Framework.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DrasaTra.Framework
{
	/// <summary>
	/// Runs the launch: reads the start link (or lets the user pick a remembered installation),
	/// fetches the server's settings, updates the launcher, downloads the desktop when needed and
	/// starts it. The window stays open while the dialogs come and go, and closing it ends the
	/// application.
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Used to resolve the dialog windows at the moment each one is needed, instead of
		/// injecting them up front.
		/// </summary>
		private readonly IServiceProvider _serviceProvider;
		private readonly ILastUsedInstallationsService _lastUsedInstallationsService;
		private readonly IDrasaTraSettingsService _drasaTraSettingsService;
		private readonly ISeldavexLauncherUpdateService _seldavexLauncherUpdateService;
		private readonly ISeldavexDesktopService _seldavexDesktopService;

		public MainWindow(IServiceProvider serviceProvider, ILastUsedInstallationsService lastUsedInstallationsService, IDrasaTraSettingsService drasaTraSettingsService, ISeldavexLauncherUpdateService seldavexLauncherUpdateService, ISeldavexDesktopService seldavexDesktopService)
		{
			this.InitializeComponent();

			_serviceProvider = serviceProvider;
			_lastUsedInstallationsService = lastUsedInstallationsService;
			_drasaTraSettingsService = drasaTraSettingsService;
			_seldavexLauncherUpdateService = seldavexLauncherUpdateService;
			_seldavexDesktopService = seldavexDesktopService;

			// The same running version is compared against the server's settings in Launch.
			lVersion.Text = SeldavexLauncherUtilities.GetRunningVersion().ToString();
		}

		public async void StartWindow()
		{
			// Shown before any awaited work so that the status text set in Launch is visible.
			this.Show();

			var arguments = new SeldavexLauncherArguments(Environment.GetCommandLineArgs());
			var seldavexWebUri = arguments.NoArguments ? this.SelectLastUsedInstallation() : arguments.SeldavexInstallationUri;

			// A null URI means nothing was remembered or nothing was picked; the launch is skipped
			// and the window just closes.
			if (seldavexWebUri != null)
			{
				try
				{
					await this.Launch(seldavexWebUri, arguments.SeldavexInstallationLoginToken);
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);

					// ShowDialog blocks until the user dismisses the error, so Close below runs
					// only after that.
					var errorWindow = _serviceProvider.GetRequiredService<ErrorMessageWindow>();
					errorWindow.Exception = ex;
					errorWindow.SeldavexWebUri = seldavexWebUri;
					errorWindow.ShowDialog();
				}
			}

			// Reached after success, after a handled failure and when nothing was selected; after
			// a launcher update this ends the old launcher while the downloaded file runs.
			this.Close();
		}

		/// <summary>
		/// Null when nothing is remembered (the user is then told how to start) or nothing is picked.
		/// </summary>
		private Uri SelectLastUsedInstallation()
		{
			// With no remembered installations there is nothing to pick from, so the how-to dialog
			// is shown instead of the list.
			if (_lastUsedInstallationsService.GetLastRunInstallations().Count == 0)
			{
				_serviceProvider.GetRequiredService<HowToUseLauncherWindow>().ShowDialog();
				return null;
			}

			var lastUsedInstallationsWindow = _serviceProvider.GetRequiredService<LastUsedInstallationsWindow>();
			lastUsedInstallationsWindow.ShowDialog();
			// LastRunInstallation stays null when the dialog is closed without a choice, which
			// yields null here.
			return lastUsedInstallationsWindow.LastRunInstallation?.URL;
		}

		private async Task Launch(Uri seldavexWebUri, string loginToken)
		{
			lStatus.Text = "Fetching settings from " + seldavexWebUri.DnsSafeHost;
			// A null result, as an incomplete settings file gives, is raised with the same
			// exception type as a missing file, so both reach the error dialog alike.
			var settings = await _drasaTraSettingsService.GetDrasaTraSettingsAsync(seldavexWebUri)
				?? throw new DrasaTraSettingsService.VersionJsonException($"The settings file on {seldavexWebUri} is not valid. Contact your local IT department or Seldavex.");

			// Patch and Major both lead to an update; in that case the desktop is neither
			// downloaded nor started.
			if (_seldavexLauncherUpdateService.GetUpdateStatus(SeldavexLauncherUtilities.GetRunningVersion(), settings) != SeldavexLauncherUpdateStatus.Good)
			{
				lStatus.Text = "Updating DrasaTra";
				var download = await _seldavexLauncherUpdateService.DownloadLauncher(settings.SeldavexLauncherDownloadUri);
				// The downloaded file is checked before it is executed; on failure its messages
				// are joined with "; " into one error.
				var verification = UtilsVerifyFile.Verify(download.DownloadedFilePath);

				if (!verification.success)
				{
					throw new Exception("The downloaded launcher could not be verified: " + string.Join("; ", verification.Messages));
				}

				// The new launcher is started and Launch returns at once, so the desktop steps
				// below are skipped for this run.
				Process.Start(download.DownloadedFilePath);
				return;
			}

			if (_seldavexDesktopService.ShouldDownloadDesktop(settings))
			{
				var downloadWindow = _serviceProvider.GetRequiredService<DownloadDesktopWindow>();
				downloadWindow.Settings = settings;
				// The window performs the download and hands back a failure through its Exception
				// property rather than throwing.
				downloadWindow.ShowDialog();

				if (downloadWindow.Exception != null)
				{
					// Rethrowing through ExceptionDispatchInfo keeps the download's original stack
					// trace for the log written in StartWindow.
					ExceptionDispatchInfo.Capture(downloadWindow.Exception).Throw();
				}
			}

			lStatus.Text = "Starting Seldavex";
			// The returned process is not awaited. The tests expect a
			// SeldavexFileVerificationException here when the release executable was altered, and
			// that exception reaches the error dialog.
			_seldavexDesktopService.StartSeldavexDesktop(settings, loginToken);
		}
	}
}
