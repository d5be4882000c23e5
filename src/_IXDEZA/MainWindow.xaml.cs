/*
 * Drives the main photo window. On load it checks for updates and then fetches the signed-in user,
 * the basic specs, the classified specs and a notice through cookiedHttp, each inside
 * Tools.ThreadPoolTryCatch, with control updates sent back through Dispatcher.Invoke. Opening an
 * image replaces processFlow with a new ProcessFlow built from the file, cookiedHttp and the
 * beauty slider's level, and binds it to the preview. Spec, background and slider choices made
 * before any photo is open are kept in fields and handed to the next flow; once a flow exists,
 * they are pushed into it directly. The flow's events show and hide the busy mask, report errors
 * and open the save folder.
 */
using _IXDEZA.Net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace _IXDEZA
{
	/// <summary>
	/// MainWindow.xaml 的交互逻辑
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Obtained once per window and passed into every ProcessFlow created here.
		/// </summary>
		private CookiedHttp cookiedHttp = CookiedHttp.GetCookiedHttp();
		/// <summary>
		/// Null until the first image is opened; every handler that touches it checks for null
		/// first.
		/// </summary>
		private ProcessFlow processFlow;
		/// <summary>
		/// Last chosen spec and background, kept so that OpenB_Click can apply them to a newly
		/// created flow.
		/// </summary>
		private Spec currentSpec;
		private BackgroundColor currentBackground;

		public MainWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			new Updater().CheckUpdate();
			RefreshUser();
			Tools.ThreadPoolTryCatch(() =>
			{
				SpecCollection basicSpecs = cookiedHttp.GetBasicSpecs(ConstValues.BasicSpecCount);
				Dispatcher.Invoke(() =>
				{
					specLB.ItemsSource = basicSpecs;
					// Setting index 0 raises SpecLB_SelectionChanged, so the first spec and its
					// first background become current without a click.
					specLB.SelectedIndex = 0;
				});
			});
			Tools.ThreadPoolTryCatch(() =>
			{
				Dictionary<string, SpecCollection> classifiedSpecs = cookiedHttp.GetClassifiedSpecs();
				Dispatcher.Invoke(() => searchPage.InitializeSpecs(classifiedSpecs));
			});
			Tools.ThreadPoolTryCatch(() =>
			{
				var notice = cookiedHttp.NoticeUpdata();
				// The notice is ignored when it is null or its content is empty.
				if (!string.IsNullOrEmpty(notice?.content))
				{
					MessageBox.Show(this, notice.content, "公告");
				}
			});
		}

		private void RefreshUser()
		{
			Tools.ThreadPoolTryCatch(() =>
			{
				// Stored even when the call yields null; the labels then fall back to the
				// not-signed-in text and a count of 0.
				App.userInfo = cookiedHttp.GetUserBasicInfo();
				Dispatcher.Invoke(() =>
				{
					nickNameTB.Text = App.userInfo?.NickName ?? "未登录";
					restCountTB.Text = (App.userInfo?.RestCount ?? 0).ToString();
				});
			});
		}

		private void OpenB_Click(object sender, RoutedEventArgs e)
		{
			// Builds a filter such as "*.jpg;*.png" by prefixing each supported extension with
			// "*".
			var dialog = new OpenFileDialog()
			{
				Filter = "图片|" + string.Join(";", ConstValues.SupportedFileExtensions.Select(ext => "*" + ext))
			};
			// ShowDialog returns bool?, so cancelling or closing the dialog leaves the current
			// flow as it is.
			if (dialog.ShowDialog(this) != true)
			{
				return;
			}
			// The old flow is disposed before it is replaced.
			processFlow?.Dispose();
			processFlow = new ProcessFlow(dialog.FileName, cookiedHttp, new FBLevel(beautyS.Value));
			processFlow.ProcessEvent += ProcessFlow_ProcessEvent;
			previewG.DataContext = processFlow;
			// The stored choices are copied only once a spec has been picked; currentBackground
			// can still be null if the background list has no selection.
			if (currentSpec != null)
			{
				processFlow.SelectBackground = currentBackground;
				processFlow.Spec = currentSpec;
			}
		}

		private void SelectSpec(Spec spec)
		{
			currentSpec = spec;
			// 选中第一个背景色，经BackgroundLB_SelectionChanged交给ProcessFlow
			backgroundLB.ItemsSource = spec.BackGroundColors;
			backgroundLB.SelectedIndex = 0;
			// With no photo open, only the stored fields change.
			if (processFlow != null)
			{
				processFlow.Spec = spec;
			}
		}

		private void SpecLB_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (specLB.SelectedItem is Spec spec)
			{
				SelectSpec(spec);
			}
		}

		private void BackgroundLB_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The as cast gives null when the selection is cleared; that null is stored but never
			// passed to the flow.
			currentBackground = backgroundLB.SelectedItem as BackgroundColor;
			if (processFlow != null && currentBackground != null)
			{
				processFlow.SelectBackground = currentBackground;
			}
		}

		private void BeautyS_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (processFlow != null)
			{
				// Each slider move builds a fresh FBLevel from the new value, the same way
				// OpenB_Click does from beautyS.Value.
				processFlow.FBLevel = new FBLevel(e.NewValue);
			}
		}

		private void SearchB_Click(object sender, RoutedEventArgs e)
		{
			// Resetting DialogResult stops SearchPage_Closed from acting on the result of an
			// earlier search.
			searchPage.DialogResult = null;
			searchPage.Visibility = Visibility.Visible;
		}

		private void SearchPage_Closed(object sender, EventArgs e)
		{
			// Only a confirmed search with a chosen spec changes the selection; the page is hidden
			// in every case.
			if (searchPage.DialogResult == true && searchPage.SelectedSpec != null)
			{
				SelectSpec(searchPage.SelectedSpec);
			}
			searchPage.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Save and Print both need an open photo whose flow has a spec; otherwise a prompt is
		/// shown and false is returned.
		/// </summary>
		private bool CanOutput()
		{
			if (processFlow == null || processFlow.Spec == null)
			{
				MessageBox.Show(this, "请先选择照片和规格");
				return false;
			}
			return true;
		}

		private void SaveB_Click(object sender, RoutedEventArgs e)
		{
			if (!CanOutput())
			{
				return;
			}
			using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
			{
				if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					processFlow.Save(dialog.SelectedPath);
				}
			}
		}

		private void PrintB_Click(object sender, RoutedEventArgs e)
		{
			if (!CanOutput())
			{
				return;
			}
			var dialog = new PrintDialog();
			if (dialog.ShowDialog() == true)
			{
				processFlow.Print(dialog);
			}
		}

		private void ProcessFlow_ProcessEvent(object sender, ProcessEventArgs e)
		{
			// Mask changes go through Dispatcher.Invoke so that they run on the UI thread,
			// whichever thread raises the event.
			switch (e.ProcessEventType)
			{
				case ProcessEventType.Processing:
					Dispatcher.Invoke(() => maskG.Visibility = Visibility.Visible);
					break;
				case ProcessEventType.ProcessEnd:
					Dispatcher.Invoke(() => maskG.Visibility = Visibility.Collapsed);
					break;
				case ProcessEventType.Error:
					Dispatcher.Invoke(() => maskG.Visibility = Visibility.Collapsed);
					MessageBox.Show(this, e.Exception.Message);
					break;
				case ProcessEventType.Saved:
					Tools.OpenDirectory(e.Folder);
					break;
			}
		}

		private void LoginB_Click(object sender, RoutedEventArgs e)
		{
			new LoginWindow() { Owner = this }.ShowDialog();
			// The login dialog is modal, so the refresh runs after it closes and picks up a new
			// sign-in; recharging works the same way.
			RefreshUser();
		}

		private void RechargeB_Click(object sender, RoutedEventArgs e)
		{
			new RechargeWindow(this).ShowDialog();
			RefreshUser();
		}

		private void ShareB_Click(object sender, RoutedEventArgs e)
		{
			new ShareLinkWindow().ShowDialog();
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Releases the flow when the window closes.
			processFlow?.Dispose();
		}
	}
}
