/*
 * Small dialog showing a fixed share link; it centres on the main window if there is one and
 * copies the link on opening.
 */
using System.Windows;
using System.Windows.Input;

namespace _IXDEZA
{
	/// <summary>
	/// Interaction logic for ShareLinkWindow.xaml
	/// </summary>
	public partial class ShareLinkWindow : Window
	{
		public ShareLinkWindow()
		{
			InitializeComponent();
			linkTB.Text = "https://www.picture-service.example";

			var mainWindow = App.Current?.MainWindow;
			if (mainWindow != null)
			{
				this.Owner = mainWindow;
				WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}

			CopyLink();
		}

		private void CancelTB_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			Close();
		}

		private void CopyLink()
		{
			Tools.CopyString(linkTB.Text, true);
		}

		/// <summary>
		/// The copy button copies again and confirms.
		/// </summary>
		private void CopyB_Click(object sender, RoutedEventArgs e)
		{
			CopyLink();
			MessageBox.Show(this, "复制成功！");
		}
	}
}
