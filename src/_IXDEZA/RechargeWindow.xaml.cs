/*
 * Recharge dialog that shows payment QR codes and waits for payment. PaymentData holds one order
 * per pay type, with its QR image decoded from base64. Initialize fetches the alipay and wechat
 * orders on two pool threads and puts the QR codes and fee on screen through the Dispatcher. A
 * background thread polls both orders every second; a non-null result reports success and closes
 * with DialogResult true. Closing stops the poll and refreshes App.userInfo.
 */
using System;
using System.Threading;
using _IXDEZA.Net;
using _IXDEZA.ImageUtils;
using System.Windows;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Controls;

namespace _IXDEZA
{
	public class PaymentData
	{
		public string OrderID { get; set; }
		public BitmapSource QrCode { get; set; }
		public RechargeOption RechargeOption { get; set; }
		public decimal Fee { get; set; }

		/// <summary>
		/// The QR image is decoded here, when the order data is built.
		/// </summary>
		public PaymentData(RechargeOption option, string orderID, string qrcodeBase64, decimal fee) 
		{
			RechargeOption = option;
			OrderID = orderID;
			QrCode = ImageUtil.Base64ToBitmapImage(qrcodeBase64);
			Fee = fee;
		}
	}

	/// <summary>
	/// Interaction logic for RechargeWindow.xaml
	/// </summary>
	public partial class RechargeWindow : Window
	{
		private CookiedHttp cookiedHttp = CookiedHttp.GetCookiedHttp();

		private Thread CheckResultThread;
		/// <summary>
		/// Loop flag for the polling thread; cleared in Window_Closing.
		/// </summary>
		private bool checkResult = true;

		/// <summary>
		/// Set by pool threads in Initialize and read by the polling thread; while still null, that
		/// pay type is skipped.
		/// </summary>
		private PaymentData alipay;
		private PaymentData wechat;

		public RechargeWindow()
		{
			InitializeComponent();

			Initialize(RechargeOption.option900, false);

			CheckResultThread = new Thread(() =>
			{
				while (checkResult)
				{
					try
					{
						// Null means no payment yet; a non-null value is shown as the number of
						// uses added.
						int? success = null;
						#region 检查支付宝
						try
						{
							if (alipay != null)
								success = cookiedHttp.GetRechargeResult(PayType.alipay, alipay.OrderID);
						}
						catch (HttpException he)
						{
							// Error codes 623 and 633 are reported as a timeout and the window is
							// closed. The close goes through Dispatcher because this is not the UI
							// thread. Other HttpException codes are ignored and polling goes on.
							if (he.Error.Code == 623 || he.Error.Code == 633)
							{
								MessageBox.Show(this, "交易超时，请重新打开该充值窗口");
								this.Dispatcher.Invoke(new Action(() =>
								{
									this.Close();
								}));
							}
						}
						#endregion

						#region 检查微信
						try
						{
							if (wechat != null)
								success = cookiedHttp.GetRechargeResult(PayType.wechat, wechat.OrderID);
						}
						catch (HttpException he)
						{
							if (he.Error.Code == 623 || he.Error.Code == 633)
							{
								MessageBox.Show(this, "交易超时，请重新打开该充值窗口");
								this.Dispatcher.Invoke(new Action(() =>
								{
									this.Close();
								}));
							}
						}
						#endregion
						// One-second gap between polls.
						Thread.Sleep(1000);
						if (success != null)
						{
							MessageBox.Show(this, "充值成功！可用次数+" + success);
							this.Dispatcher.Invoke(new Action(() =>
							{
								DialogResult = true;
								this.Close();
							}));
						}
					}
					catch (ThreadAbortException) { }
					catch (Exception e)
					{
						MessageBox.Show(this, e.Message);
					}
				}
			}) { IsBackground = true };
			CheckResultThread.Start();
		}

		public RechargeWindow(Window owner)
			: this()
		{
			this.Owner = owner;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}

		public void Initialize(RechargeOption option, bool fromEvent)
		{
			// Radio-button events raised before the window is loaded are ignored, leaving the
			// constructor's own call as the first load.
			if (fromEvent)
				if (!IsLoaded)
					return;
			// The two fetches run independently; whichever finishes last sets the fee text.
			Tools.ThreadPoolTryCatch(() =>
			{
				alipay = cookiedHttp.GetPaymentData(PayType.alipay, option);
				this?.Dispatcher.Invoke(new Action(() =>
				{
					aliPayCodeI.Source = alipay.QrCode;
					feeRun.Text = alipay.Fee.ToString();
				}));
			});

			Tools.ThreadPoolTryCatch(() =>
			{
				wechat = cookiedHttp.GetPaymentData(PayType.wechat, option);
				this?.Dispatcher.Invoke(new Action(() =>
				{
					wechatCodeI.Source = wechat.QrCode;
					feeRun.Text = wechat.Fee.ToString();
				}));
			});
		}

		private void Option100RB_Checked(object sender, RoutedEventArgs e)
		{
			Initialize(RechargeOption.option900, true);
		}

		private void Option1000RB_Checked(object sender, RoutedEventArgs e)
		{
			Initialize(RechargeOption.option6299, true);
		}

		private void CloseI_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			this.Close();
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// The flag is cleared first, then the thread is aborted if it is still alive.
			checkResult = false;
			if (CheckResultThread != null)
				if (CheckResultThread.IsAlive)
					CheckResultThread.Abort();
			// Fetches fresh user info on a pool thread after closing starts and stores it in
			// App.userInfo.
			Tools.ThreadPoolTryCatch(() =>
			{
				App.userInfo = cookiedHttp.GetUserBasicInfo(true);
			});
		}

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			// Opens the hyperlink's URI with the shell's default handler.
			Process.Start(new ProcessStartInfo((sender as Hyperlink).NavigateUri.AbsoluteUri));
		}
	}
}
