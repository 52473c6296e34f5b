/*
 * Shows usage help with the running version in the footer; its button handler closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace DrasaTra.Framework.Views
{
	/// <summary>
	/// Interaction logic for HowToUseLauncherWindow.xaml
	/// </summary>
	public partial class HowToUseLauncherWindow : Window
	{
		public HowToUseLauncherWindow()
		{
			this.InitializeComponent();

			lVersion.Text = SeldavexLauncherUtilities.GetRunningVersion().ToString();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
