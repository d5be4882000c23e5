/*
 * Runs a QR-code login dialog. The constructor builds a WxLogin whose fetches are GET requests
 * through cookiedHttp, then starts the login. Results come back through the WxLoginResult event
 * and update the tip text or image. Succeed closes the dialog with DialogResult true, and Error
 * shows the message and closes. Any close cancels the login, and an invite code confirmed in
 * IvtCodeInputWindow is handed to WxLogin.ResetState.
 */
using _IXDEZA.Net;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace _IXDEZA
{
	/// <summary>
	/// LoginWindow.xaml 的交互逻辑
	/// </summary>
	public partial class LoginWindow : Window
	{
		private WxLogin wXLogin;
		private CookiedHttp cookiedHttp = CookiedHttp.GetCookiedHttp();
		public LoginWindow()
		{
			InitializeComponent();
			
			// Each fetch WxLogin makes is a GET with the url and timeout it supplies.
			wXLogin = new WxLogin((url, timeout) =>
			{
				return cookiedHttp.DoRequestToString(url, Methods.GET, null, timeout);
			});
			wXLogin.WxLoginResult += WXLogin_WxLoginResult;
			// The handler is attached before Login starts, so results raised during the start
			// still reach the window.
			wXLogin.Login(cookiedHttp.GetWXLoginParas);
		}
		private string ivtCode;

		private void WXLogin_WxLoginResult(object sender, WxLoginResultEventArgs e)
		{
			// Invoke runs the control updates on the window's dispatcher, whatever thread raised
			// the event.
			this?.Dispatcher.Invoke(() =>
			{
				switch (e.WxLoginResult) {
					case WxLoginResultType.QrCode:
						qrCodeImage.Source = new BitmapImage(new Uri(e.QrCodeUrl));
						loginTip.Text = "请通过微信扫二维码登录";
						break;
					case WxLoginResultType.Scan:
						loginTip.Text = "扫描成功\n请在微信中点击确认即可登录";
						break;
					case WxLoginResultType.Cancel:
						loginTip.Text = "您已取消此次登录\n您可再次扫描登录，或关闭窗口";
						break;
					case WxLoginResultType.Succeed:
						loginTip.Text = "登录成功";
						DialogResult = true;
						Close();
						break;
					case WxLoginResultType.Error:
						// This path sets no DialogResult, so the owner's ShowDialog does not
						// return true.
						MessageBox.Show(this, e.Exception.Message, null, MessageBoxButton.OK, new BitmapImage(new Uri("pack://application:,,,/pics/timeout.png")), false, true);
						Close();
						break;
				}
			});
		}

		private void CloseI_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Every way of closing, success included, stops the login.
			wXLogin.Cancel();
		}

		private void InputIvtCodeTB_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			IvtCodeInputWindow inputWin = new IvtCodeInputWindow(ivtCode)
			{
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};
			// Only the confirm button yields true. The code is kept so the next input window opens
			// prefilled with it.
			if (inputWin.ShowDialog() == true) {
				wXLogin.ResetState(inputWin.IvtCode);
				ivtCode = inputWin.IvtCode;
			}
		}
	}
}
