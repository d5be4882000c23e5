/*
 * Styled replacement for the system MessageBox, with static Show overloads that hide the base
 * ones. The constructor shapes the buttons from MessageBoxButton and shows text, caption and icon
 * only when given. Each Show builds and runs the dialog inside a Dispatcher.Invoke on App.Current,
 * so worker threads can call it too; the caller blocks until the dialog closes. The result is true
 * from the confirm button, false from cancel, and null from the close icon or when showing fails.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Controls;

namespace _IXDEZA
{
	/// <summary>
	/// Interaction logic for MessageBox.xaml
	/// </summary>
	public partial class MessageBox : Window
	{
		private MessageBoxButton Button;

		private bool neverShowCBVisible = false;
		/// <summary>
		/// 是否显示"不再提示"复选框
		/// </summary>
		public bool NeverShowCBVisible
		{
			get { return neverShowCBVisible; }
			set
			{
				neverShowCBVisible = value;
				if (neverShowCBVisible)
					neverShowCB.Visibility = Visibility.Visible;
				else
					neverShowCB.Visibility = Visibility.Hidden;
			}
		}

		private bool? neverShow = null;
		/// <summary>
		/// "不再提示"复选框是否被选择
		/// </summary>
		public bool? NeverShow
		{
			get
			{
				return neverShowCB.IsChecked;
			}

			set
			{
				neverShow = value;
				neverShowCB.IsChecked = neverShow;
			}
		}

		private bool allowClose = false;
		/// <summary>
		/// 是否允许窗口被关闭，若允许则显示右上角的关闭按钮
		/// </summary>
		public bool AllowClose
		{
			get { return allowClose; }
			set
			{
				allowClose = value;
				if (allowClose)
					closeI.Visibility = Visibility.Visible;
				else
					closeI.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// 美化的MessageBox，仅供非MainWindow线程使用。
		/// </summary>
		/// 在处理错误/提示消息时调用应使用Show方法。
		public MessageBox(string messageBoxText = null, string caption = null, MessageBoxButton button = MessageBoxButton.OK, ImageSource icon = null, bool neverShowCBVisible = false)
		{
			InitializeComponent();

			Button = button;
			// OK shrinks the cancel column to zero width and disables cancel. YesNo and
			// YesNoCancel only relabel the two buttons, so YesNoCancel gets no third button.
			// OKCancel keeps the labels from XAML.
			switch (button)
			{
				case MessageBoxButton.OK:
					{
						cancelCD.Width = new GridLength(0);
						cancelB.IsEnabled = false;
					}
					break;
				case MessageBoxButton.YesNo:
					{
						cancelB.Content = "否";
						confirmB.Content = "是";
					}
					break;
				case MessageBoxButton.YesNoCancel:
					{
						cancelB.Content = "否";
						confirmB.Content = "是";
					}
					break;
			}

			// Each part is filled and made visible only when its argument is non-null; a null
			// leaves the XAML state untouched.
			if (messageBoxText != null)
			{
				this.messageTB.Text = messageBoxText;
				messageTB.Visibility = Visibility.Visible;
			}

			if (caption != null)
			{
				Title = caption;
				titleTB.Text = caption;
				titleTB.Visibility = Visibility.Visible;
			}

			if (icon != null)
			{
				this.iconI.Source = icon;
				iconI.Visibility = Visibility.Visible;
			}

			// Goes through the property so the checkbox visibility is applied, not just the field.
			NeverShowCBVisible = neverShowCBVisible;
		}

		/// <summary>
		/// 美化的MessageBox.Show方法，非MainWindow线程使用将出现错误
		/// </summary>
		public static new bool? Show(string messageBoxText = null, string caption = null, MessageBoxButton button = MessageBoxButton.OK, ImageSource icon = null, bool neverShowCBVisible = false, bool allowClose = true)
		{
			bool? result = null;
			// With no current Application nothing runs and null is returned. Any exception while
			// building or showing the dialog is swallowed and also yields null.
			App.Current?.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					// AllowClose is set in the initializer, after the constructor has run.
					result = new MessageBox(messageBoxText, caption, button, icon: icon, neverShowCBVisible: neverShowCBVisible) { AllowClose = allowClose }.ShowDialog();
				}
				catch { }
			}));

			return result;
		}

		/// <summary>
		/// The shorter overloads forward down to the full one, defaulting to no icon, no checkbox,
		/// OK and a null caption.
		/// </summary>
		public static new bool? Show(string messageBoxText, string caption, MessageBoxButton button)
			=> Show(messageBoxText, caption, button, null, false);

		public static new bool? Show(string messageBoxText, string caption)
			=> Show(messageBoxText, caption, MessageBoxButton.OK);

		public static new bool? Show(string messageBoxText)
			=> Show(messageBoxText, null);

		public static new bool? Show(Window owner, string messageBoxText, string caption, MessageBoxButton button = MessageBoxButton.OK, ImageSource icon = null, bool neverShowCBVisible = false, bool allowClose = true)
		{
			bool? result = null;
			App.Current?.Dispatcher.Invoke(new Action(() =>
			{
				try
				{
					// Same as the ownerless Show, but centred on the given owner window.
					result = new MessageBox(messageBoxText, caption, button, icon, neverShowCBVisible: neverShowCBVisible) { AllowClose = allowClose, Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
				}
				catch { }
			}));
			return result;
		}

		public static new bool? Show(Window owner, string messageBoxText, string caption, MessageBoxButton button)
			=> Show(owner, messageBoxText, caption, button, null, false);

		public static new bool? Show(Window owner, string messageBoxText, string caption)
			=> Show(owner, messageBoxText, caption, MessageBoxButton.OK);

		public static new bool? Show(Window owner, string messageBoxText)
			=> Show(owner, messageBoxText, null);

		private void ConfirmB_Click(object sender, RoutedEventArgs e)
		{
			// ShowDialog returns true to the caller.
			this.DialogResult = true;
			this.Close();
		}

		private void CancelB_Click(object sender, RoutedEventArgs e)
		{
			// ShowDialog returns false.
			this.DialogResult = false;
			this.Close();
		}

		/// <summary>
		/// 右上角关闭按钮
		/// </summary>
		private void CloseI_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// A null result, the same as when showing fails.
			DialogResult = null;
			this.Close();
		}

		private void windowclick(object sender, CancelEventArgs e) { }
	}
}
