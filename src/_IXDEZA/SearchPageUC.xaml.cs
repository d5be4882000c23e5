/*
 * Shows a spec picker overlay made of five category lists and a keyword search list. The host
 * fills the categories with InitializeSpecs, and a pick in any list sets SelectedSpec and clears
 * the other lists, so only one pick shows at a time. Search fills searchResultLB from
 * cookiedHttp.SearchSpecs. The OK button, a double-click and the close icon raise Closed.
 * DialogResult becomes true only when OK is pressed with a spec picked, and the host reads it
 * together with SelectedSpec.
 */
using _IXDEZA.Net;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace _IXDEZA
{
	/// <summary>
	/// SearchPageUC.xaml 的交互逻辑
	/// </summary>
	public partial class SearchPageUC : UserControl
	{
		// 选中的规格
		public Spec SelectedSpec { get; set; }

		private bool searchResultVisible;
		// 所有规格列表
		private List<ListBox> specListBoxes;
		// 页面是否被关闭了
		public event EventHandler Closed;
		// 页面是否有最终结果
		public bool? DialogResult { get; set; }
		// 搜索结果是否可见
		public bool SearchResultVisible {
			get { return searchResultVisible; }
			set {
				searchResultVisible = value;
				// The dispatcher lets the setter run from any thread. The null check skips the
				// update while the grid is null.
				searchResultG?.Dispatcher.Invoke(() =>
				{
					if(searchResultVisible) {
						searchResultG.Visibility = Visibility.Visible;
					} else {
						searchResultG.Visibility = Visibility.Hidden;
					}
				});
			}
		}
		// 请求网页所用的工具
		private CookiedHttp cookiedHttp = CookiedHttp.GetCookiedHttp();

		public SearchPageUC()
		{
			InitializeComponent();

			// 初始规格清单
			specListBoxes = new List<ListBox>();
			specListBoxes.Add(standardLB);
			specListBoxes.Add(enterSchoolLB);
			specListBoxes.Add(IDPhotoLB);
			specListBoxes.Add(visaLB);
			specListBoxes.Add(examinationLB);
			specListBoxes.Add(searchResultLB);

			foreach (var specListBox in specListBoxes) {
				specListBox.SelectionChanged += SpecLb_SelectionChanged;
			}
		}
		// 初始化各个分类规格
		public void InitializeSpecs(Dictionary<string, SpecCollection> classifiedSpecs)
		{
			foreach (var specListBox in specListBoxes) {
				// Items can only be cleared once no ItemsSource is bound, as after a search.
				specListBox.ItemsSource = null;
				specListBox.Items?.Clear();
			}

			// All five keys must be present, or the dictionary indexer throws. The search list is
			// left empty here.
			standardLB.ItemsSource = classifiedSpecs["standard_spec"];
			enterSchoolLB.ItemsSource = classifiedSpecs["school_spec"];
			IDPhotoLB.ItemsSource = classifiedSpecs["identify_spec"];
			visaLB.ItemsSource = classifiedSpecs["visa_spec"];
			examinationLB.ItemsSource = classifiedSpecs["exam_spec"];
		}

		// 保证只有一个分类选中可以选中，在所有分类的选中变化事件里面附加此方法
		private void SpecLb_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Setting another list's SelectedIndex to -1 raises this handler again with no added
			// items. The guard stops that from recursing or clearing SelectedSpec.
			if(e.AddedItems.Count > 0) {
				SelectedSpec = (Spec)e.AddedItems[0];
				foreach (var specLb in specListBoxes) {
					if(specLb != sender) {
						specLb.SelectedIndex = -1;
					}
				}
			}
		}
		private void SearchTB_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.Return) {
				Search();
			}
		}
		private void SearchB_Click(object sender, RoutedEventArgs e)
		{
			Search();
		}
		private void Search()
		{
			noResultG.Visibility = Visibility.Hidden;
			string keyword = keywordTB.Text;
			// An empty keyword only hides the no-result notice.
			if (!string.IsNullOrEmpty(keyword)) {
				SearchResultVisible = true;
				var specs = cookiedHttp.SearchSpecs(keyword);

				this?.Dispatcher.Invoke(() =>
				{
					if (specs.Count == 0) {
						noResultG.Visibility = Visibility.Visible;
					}
					searchResultLB.ItemsSource = specs;
				});
			}
		}
		private void CloseI_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			SearchResultVisible = false;
			foreach (var specLb in specListBoxes) {
				specLb.SelectedIndex = -1;
			}
			// Deselecting the lists leaves SelectedSpec as it was, since those changes carry no
			// added items. DialogResult is also not reset.
			Closed?.Invoke(this, new EventArgs());
		}

		private void OkB_Click(object sender, RoutedEventArgs e)
		{
			SearchResultVisible = false;
			if(SelectedSpec == null) {
				// With nothing picked, the page closes only if the question is answered yes.
				// DialogResult keeps its earlier value.
				bool? result = MessageBox.Show(Application.Current.MainWindow, null, "您尚未选择任何规格，是否关闭搜索页面？", MessageBoxButton.YesNo);
				if (result == true) {
					Closed?.Invoke(this, new EventArgs());
				}
			} else {
				DialogResult = true;
				Closed?.Invoke(this, new EventArgs());
			}
		}

		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// OkB_Click never reads its arguments, so null is fine here.
			OkB_Click(this, null);
		}

		/// <summary>
		/// A click on the dimmed backdrop dismisses the search overlay and drops the search pick. A
		/// pick in a category list stays, as that list still shows it.
		/// </summary>
		private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			SearchResultVisible = false;
			// A selection in the search list means SelectedSpec came from it, because a pick there
			// clears every other list.
			if (searchResultLB.SelectedIndex != -1)
				SelectedSpec = null;
			// This reset comes after the check, which needs the old index.
			searchResultLB.SelectedIndex = -1;
		}
	}
}
