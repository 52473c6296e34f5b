/*
 * Shows an error dialog whose title and text depend on the type of the Exception property. The
 * opener must set Exception, and SeldavexWebUri if it has one, before the window loads. Network
 * errors (HttpRequestException) also start a background check that pings two public hosts and the
 * SeldavexWebUri host together. One line per host is then appended to the description. Each ping
 * helper turns its own failures into IPStatus.Unknown, so CheckNetwork's combined wait yields a
 * status array instead of throwing.
 */
using Data.Standard.Services;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;

namespace DrasaTra.Framework.Views
{
	/// <summary>
	/// Interaction logic for ErrorMessageWindow.xaml
	/// </summary>
	public partial class ErrorMessageWindow : Window
	{
		public ErrorMessageWindow()
		{
			this.InitializeComponent();

			Loaded += ErrorMessageWindow_Loaded;
		}

		private void ErrorMessageWindow_Loaded(object sender, RoutedEventArgs e)
		{
			lVersion.Text = SeldavexLauncherUtilities.GetRunningVersion().ToString();

			// A null Exception matches neither type test and ends up in the unknown-error branch.
			if (this.Exception is HttpRequestException)
			{
				this.lTitle.Text = "Network error";
				this.lDescription.Text = "DrasaTra encountered a network error.";

				// Not awaited: the base text is shown at once, and the ping results are appended
				// when they arrive, up to about 1.5 seconds later.
				CheckNetwork();
			}
			else if (this.Exception is DrasaTraSettingsService.VersionJsonException)
			{
				this.lTitle.Text = "Something went wrong while fetching or reading a settings file from the selected server";
				this.lDescription.Text = this.Exception.Message;
			}
			else
			{
				this.lTitle.Text = "Unkown error";
				this.lDescription.Text = "DrasaTra encountered an unknown error. Please report to your local IT department or to Seldavex about the error together with a report about the error in Event Viewer.";
			}
		}

		public Exception Exception { get; set; }

		public Uri SeldavexWebUri { get; set; }
		private async Task<IPStatus> GetGooglePingStatus()
		{
			using (var ping = new Ping())
			{
				try
				{
					// With a 1500 ms timeout, any status other than Success, including TimedOut,
					// is reported as unreachable by CheckNetwork.
					PingReply reply = await ping.SendPingAsync("google.com", 1500);
					return reply.Status;
				}
				catch
				{
					// Ignore if we could not ping that I guess.
					return IPStatus.Unknown;
				}
			}
		}

		private async Task<IPStatus> GetNrkPingStatus()
		{
			using (var ping = new Ping())
			{
				try
				{
					PingReply reply = await ping.SendPingAsync("nrk.no", 1500);
					return reply.Status;
				}
				catch
				{
					// Ignore if we could not ping that I guess.
					return IPStatus.Unknown;
				}
			}
		}

		private async Task<IPStatus> GetSeldavexWebPingStatus()
		{
			// With no address the host is not pinged, and CheckNetwork skips its lines in that
			// case, so this Unknown is never shown.
			if (this.SeldavexWebUri == null)
			{
				return IPStatus.Unknown;
			}

			using (var ping = new Ping())
			{
				try
				{
					PingReply reply = await ping.SendPingAsync(this.SeldavexWebUri.DnsSafeHost, 1500);
					return reply.Status;
				}
				catch
				{
					// Ignore if we could not ping that I guess.
					return IPStatus.Unknown;
				}
			}
		}

		private async void CheckNetwork()
		{
			// WhenAll returns the results in argument order, which the indexes below rely on.
			var status = await Task.WhenAll(
				this.GetGooglePingStatus(),
				this.GetNrkPingStatus(),
				this.GetSeldavexWebPingStatus());

			var googleStatus = status[0];
			var nrkStatus = status[1];
			var seldavexWebStatus = status[2];

			if (this.SeldavexWebUri != null)
			{
				this.lDescription.Text += $"{Environment.NewLine}{Environment.NewLine}";

				if (seldavexWebStatus == IPStatus.Success)
				{
					this.lDescription.Text += $"We could reach {this.SeldavexWebUri.DnsSafeHost}.";
				}
				else
				{
					this.lDescription.Text += $"We could not reach {this.SeldavexWebUri.DnsSafeHost}.";
				}
			}
			else
			{
				// This newline plus the one below keeps a blank line between the base text and the
				// first reachability line, whether or not the host line was written.
				this.lDescription.Text += $"{Environment.NewLine}";
			}

			this.lDescription.Text += $"{Environment.NewLine}";

			if (googleStatus == IPStatus.Success)
			{
				this.lDescription.Text += $"We could reach google.com.";
			}
			else
			{
				this.lDescription.Text += $"We could not reach google.com. This might not be relevant if your network has blocked google.com.";
			}

			this.lDescription.Text += $"{Environment.NewLine}";

			if (nrkStatus == IPStatus.Success)
			{
				this.lDescription.Text += $"We could reach nrk.no.";
			}
			else
			{
				this.lDescription.Text += $"We could not reach nrk.no. This might not be relevant if your network has blocked nrk.no.";
			}

			this.lDescription.Text += $"{Environment.NewLine}{Environment.NewLine}";

			// Advice is added only when a host is configured and its ping did not succeed.
			if (seldavexWebStatus != IPStatus.Success && this.SeldavexWebUri != null)
			{
				this.lDescription.Text += $"DrasaTra could not contact Seldavex Web. Check if {this.SeldavexWebUri.DnsSafeHost} is available. Check with IT if problem persist";
			}
		}
	}
}
