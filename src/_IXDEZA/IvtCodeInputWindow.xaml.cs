using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace _IXDEZA
{
	/// <summary>
	/// IvtCodeInputWindow.xaml 的交互逻辑
	/// </summary>
	public partial class IvtCodeInputWindow : Window
	{
		public string IvtCode {
			get { return ivtCodeTB.Text; }
		}
		private static string numbers = "0123456789";
		public IvtCodeInputWindow(string ivtCode = null)
		{
			InitializeComponent();

			if(ivtCode != null) {
				ivtCodeTB.Text = ivtCode;
			}
			ivtCodeTB.Focus();
		}

		/// <summary>
		/// The whole input is rejected if any character is not a digit.
		/// </summary>
		private void IvtCodeTB_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			string input = e.Text;
			for (int i = 0; i < input.Length; i++) {
				char ch = input[i];
				if (!numbers.Contains(ch)) {
					e.Handled = true;
					return;
				}
			}
		}

		private void CancelB_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		private void ConfirmB_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		/// <summary>
		/// A 36-char code enables confirm. At 6 chars, a match with ConstValues.IxvonoIvtCode
		/// widens the box to 36, and confirm stays disabled until 36 chars. Any other 6 digits
		/// enable it. Below 6 chars the box returns to narrow.
		/// </summary>
		private void IvtCodeTB_TextChanged(object sender, TextChangedEventArgs e)
		{
			int length = ivtCodeTB.Text.Length;
			if (length == 36) {
				confirmB.IsEnabled = true;
			} else if (length == 6) {
				if (ivtCodeTB.Text == ConstValues.IxvonoIvtCode) {
					IxvonoCustomer(true);
				} else {
					confirmB.IsEnabled = true;
				}
			} else {
				if(length < 6) {
					IxvonoCustomer(false);
				}
				confirmB.IsEnabled = false;
			}
		}

		private void IxvonoCustomer(bool flag)
		{
			if (flag) {
				ivtCodeTB.MaxLength = 36;
				ivtCodeTB.Width = 200;
				ivtCodeTB.TextWrapping = TextWrapping.Wrap;
			} else {
				ivtCodeTB.MaxLength = 6;
				ivtCodeTB.Width = 100;
				ivtCodeTB.TextWrapping = TextWrapping.NoWrap;
			}
		}
	}
}
