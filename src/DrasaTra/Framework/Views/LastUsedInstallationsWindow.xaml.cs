/*
 * Lists recently run installations from ILastUsedInstallationsService when the window loads and
 * lets the user pick one. Clicking an item builds a new LastRunInstallation from its view model,
 * stores it in the LastRunInstallation property and closes the window. The opener reads that
 * property afterwards, and it stays null if the window closes without a pick. Logos that fail to
 * load are replaced by the DefaultImage resource.
 */
using Data.Standard.Models;
using Data.Standard.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace DrasaTra.Framework.Views
{
	public partial class LastUsedInstallationsWindow : Window
	{
		private readonly ILastUsedInstallationsService _lastUsedInstallationsService;

		public LastRunInstallation LastRunInstallation { get; private set; }

		public LastUsedInstallationsWindow(ILastUsedInstallationsService lastUsedInstallationsService)
		{
			InitializeComponent();

			_lastUsedInstallationsService = lastUsedInstallationsService;

			Loaded += LastUsedInstallationsWindow_Loaded;
		}

		private void LastUsedInstallationsWindow_Loaded(object sender, RoutedEventArgs e)
		{
			lVersion.Text = SeldavexLauncherUtilities.GetRunningVersion().ToString();

			this.PopulateList();
		}

		private void PopulateList()
		{
			var viewModels = new List<LastRunInstallationViewModel>();

			// Only the Value of each entry is used; the keys are ignored.
			foreach (var installation in _lastUsedInstallationsService.GetLastRunInstallations())
			{
				viewModels.Add(new LastRunInstallationViewModel(installation.Value));
			}

			lvLastRuns.ItemsSource = viewModels;
		}

		private void SelectInstallation(LastRunInstallationViewModel viewModel)
		{
			// Only Name, URL and LastUsed are carried into the returned installation.
			this.SelectInstallation(new LastRunInstallation()
			{
				Name = viewModel.Name,
				URL = viewModel.Uri,
				LastUsed = viewModel.LastUsedDate
			});
		}

		private void SelectInstallation(LastRunInstallation installation)
		{
			this.LastRunInstallation = installation;

			this.Close();
		}

		private void lvLastRuns_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Acts only when the sender is a ListViewItem holding a LastRunInstallationViewModel;
			// any other sender is ignored.
			if (sender != null)
			{
				var listViewItem = sender as ListViewItem;

				if (listViewItem != null && listViewItem.Content != null)
				{
					var viewModel = listViewItem.Content as LastRunInstallationViewModel;

					if (viewModel != null)
					{
						this.SelectInstallation(viewModel);
					}
				}
			}
		}

		private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
		{
			try
			{
				var image = sender as Image;

				if (image != null)
				{
					var defaultSource = this.TryFindResource("DefaultImage") as BitmapImage;

					// Skipping when the source is already the default image avoids reassigning it
					// if the default itself fails to load.
					if (defaultSource != null && image.Source != defaultSource)
					{
						image.Source = defaultSource;
					}
				}
			}
			catch { }

			e.Handled = true;
		}

		private class LastRunInstallationViewModel
		{
			public LastRunInstallationViewModel() { }

			public LastRunInstallationViewModel(LastRunInstallation installation)
			{
				this.Name = installation.Name;
				this.LastUsedDate = installation.LastUsed;
				// Url keeps only the host for display and becomes null when the installation has
				// no URL, while Uri keeps the full address for selection.
				this.Url = installation.URL?.DnsSafeHost;
				this.Uri = installation.URL;

				string logoUrl = installation.GetLogoUrl();

				// The logo string must be an absolute URI, because the Uri constructor throws
				// otherwise; an empty or null string leaves Logo null.
				if (!string.IsNullOrEmpty(logoUrl))
				{
					this.Logo = new BitmapImage(new Uri(logoUrl));
				}
			}

			public DateTime? LastUsedDate { get; set; }
			public string Name { get; set; } = string.Empty;
			public BitmapImage Logo { get; set; }
			public string Url { get; set; } = string.Empty;
			public Uri Uri { get; set; }
			public bool IsLogoVisible { get; set; }
		}
	}
}
