/*
 * Starts the WPF launcher. The constructor sets up logging, creates the per-user data folder, runs
 * the storage migrations, and then builds a dependency-injection container with the windows,
 * storage services and typed HTTP clients. If an optional Config.ini sits beside the executable,
 * it can add one installation URL to the last-used list before the singleton main window starts.
 * Logging, options and HTTP header setup all read the same static name, folder and version
 * properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using Data.Standard.Models;
using Data.Standard.Services;
using Microsoft.Extensions.DependencyInjection;
using DrasaTra.Framework.Views;

namespace DrasaTra.Framework
{
	public class App: Application
	{
		private readonly ServiceProvider serviceProvider;

		private static string _applicationName => "SeldavexLauncher";

		/// <summary>
		/// This is expression-bodied, so the path is recomputed on every read: the local
		/// application data folder joined with the application name.
		/// </summary>
		private static string _appDataFolderPath => SeldavexLauncherUtilities.GetAppDataFolderPath(_applicationName);

		/// <summary>
		/// This is also re-evaluated on each access. It reads the running executable's version
		/// again each time the options or a client's headers are configured.
		/// </summary>
		private static VersionSeldavex _applicationVersion => SeldavexLauncherUtilities.GetRunningVersion();

		public App()
		{
			// The Logger settings are assigned before the log is cleared or written, so both of
			// those use this name and fallback folder.
			Logger.ApplicationName = _applicationName;
			Logger.FallbackLogFolder = _appDataFolderPath;
			Logger.ClearLogFile();
			Logger.LogInfo(_applicationName + " has started");

			try
			{
				InitializeApp();
			}
			catch (Exception ex)
			{
				Logger.LogException(ex, null);
			}

			// Built even when a migration failed, so OnStartup can still start the main window.
			this.serviceProvider = GetServiceProvider();
		}

		private static void InitializeApp()
		{
			if (!Directory.Exists(_appDataFolderPath))
			{
				Directory.CreateDirectory(_appDataFolderPath);
			}
			RunMigrations();
		}

		private static void RunMigrations()
		{
			// Both upgrades run before the desktop storage cleanup. An exception in any step skips
			// the steps after it and is caught and logged in the constructor.
			LastUsedInstallationsService.Upgrade(_appDataFolderPath);
			SeldavexDesktopStorageService.Upgrade(_appDataFolderPath);
			SeldavexDesktopStorageService.Startup_Cleanup(_appDataFolderPath);
		}

		private static ServiceProvider GetServiceProvider()
		{
			ServiceCollection services = new ServiceCollection();

			ConfigureOptions(services);

			ConfigureServices(services);

			return services.BuildServiceProvider();
		}

		private static void ConfigureOptions(ServiceCollection services)
		{
			services.AddOptions<ApplicationOptions>().Configure(options =>
			{
				options.ApplicationVersion = _applicationVersion;
				options.ApplicationName = _applicationName;
				options.CacheDirectoryPath = _appDataFolderPath;
				options.CacheDirectoryName = _applicationName;
				options.CurrentWorkingDirectoryPath = AppDomain.CurrentDomain.BaseDirectory;
			});
		}

		private static void ConfigureServices(ServiceCollection services)
		{
			// MainWindow is a singleton, so each resolve returns the one window that OnStartup
			// starts. The other windows are transient and get a new instance on each resolve.
			services.AddSingleton<MainWindow>();

			services.AddTransient<HowToUseLauncherWindow>();
			services.AddTransient<LastUsedInstallationsWindow>();
			services.AddTransient<DownloadDesktopWindow>();
			services.AddTransient<ErrorMessageWindow>();

			services.AddTransient<ISeldavexDesktopStorageService,SeldavexDesktopStorageService>();
			services.AddTransient<ILastUsedInstallationsService,LastUsedInstallationsService>();

			//WebServices 
			services.AddHttpClient();

			// Each typed client gets the shared default headers and a fresh handler from the
			// factory. That handler sends default credentials to proxies and decompresses gzip and
			// deflate responses.
			services.AddHttpClient
				<IDrasaTraSettingsService, DrasaTraSettingsService>(ApplyCommonHttpConfig)
				.ConfigurePrimaryHttpMessageHandler(x => GetCommonHttpClientHandler());

			services.AddHttpClient
				<ISeldavexLauncherUpdateService, SeldavexLauncherUpdateService>(ApplyCommonHttpConfig)
				.ConfigurePrimaryHttpMessageHandler(x => GetCommonHttpClientHandler());

			services.AddHttpClient
				<ISeldavexDesktopService, SeldavexDesktopService>(ApplyCommonHttpConfig)
				.ConfigurePrimaryHttpMessageHandler(x => GetCommonHttpClientHandler());
		}

		private static HttpClientHandler GetCommonHttpClientHandler()
		{
			return new HttpClientHandler
			{
				DefaultProxyCredentials = CredentialCache.DefaultCredentials,
				AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
			};
		}

		private static void ApplyCommonHttpConfig(IServiceProvider provider, HttpClient httpClient)
		{
			// The User-Agent starts with the application name and version joined by a hyphen,
			// followed by a fixed compatibility suffix.
			httpClient.DefaultRequestHeaders.Add("User-Agent",
				string.Format("{0}-{1} (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident / 6.0)",
					_applicationName, _applicationVersion));
			httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/html"));
			httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/*"));
			httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xhtml+xml"));
			httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
			httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
			httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-compressed"));
			httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-zip-compressed"));
			httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/force-download"));
			httpClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip, deflate");
			httpClient.DefaultRequestHeaders.Add("Accept-Language", "nb-NO");
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			UpdateLastUsedFromConfig();

			serviceProvider.GetService<MainWindow>().StartWindow();
		}

		private void UpdateLastUsedFromConfig()
		{
			var configFilePath = Path.Combine(
				AppDomain.CurrentDomain.BaseDirectory, "Config.ini");
			Logger.LogInfo($"Read from Config.ini file for any installations to be added.");

			try
			{
				// A missing or empty file is not an error. The method just returns and the
				// last-used list stays unchanged.
				if (!File.Exists(configFilePath))
				{
					return;
				}

				var configFileLines = File.ReadAllLines(configFilePath);

				if (configFileLines == null || configFileLines.Length == 0)
				{
					return;
				}

				var settings = new Dictionary<string, string>();
				foreach (string s in configFileLines)
				{
					// Only lines with exactly one '=' are kept, and nothing is trimmed. A value
					// containing a second '=' gives three parts and is dropped, and a key with
					// surrounding spaces won't match the lookup. A repeated key keeps its last
					// value.
					var split = s.Split(new[] { '=' });
					if (split.Length == 2)
					{
						settings[split[0]] = split[1];
					}
				}

				// The value must parse as an absolute URI. Its host becomes the entry name, and
				// the current local time becomes its last-used stamp.
				if (settings.TryGetValue("DefaultSeldavexWebUrl", out string defaultSeldavexWebUrl)
					&& Uri.TryCreate(defaultSeldavexWebUrl, UriKind.Absolute, out Uri uriResult))
				{
					// The service is registered as transient, so a new instance is created just
					// for this update. The null-conditional skips the call if no service is
					// resolved.
					var storageService = serviceProvider.GetService<ILastUsedInstallationsService>();
					storageService?.AddOrUpdate(new LastRunInstallation()
					{
						LastUsed = DateTime.Now,
						Name = uriResult.Host,
						URL = uriResult,
					});
				}
			}
			catch (Exception ex)
			{
				Logger.LogException(ex, $"Could not read config file. Some settings might not be used, but the application will continue.");
			}
		}

		[STAThread()]
		public static void Main()
		{
			var app = new App();
			app.Run();
		}
	}
}
