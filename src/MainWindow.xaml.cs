using System;
using System.Linq;
using System.Windows;
using JaneStyleSync2ch.Properties;
using JaneStyleSync2ch.ViewModels;
using JaneStyleSync2ch.Views;

namespace JaneStyleSync2ch
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
			Width = Settings.Default.Width;
			Height = Settings.Default.Height;
			Left = Settings.Default.Left;
			Top = Settings.Default.Top;
		}

		protected override void OnClosed(EventArgs e)
		{
			Settings.Default.Width = (int)Width;
			Settings.Default.Height = (int)Height;
			Settings.Default.Left = (int)Left;
			Settings.Default.Top = (int)Top;
			base.OnClosed(e);
		}

		/// <summary>
		/// The command casts its parameter to IEnumerable&lt;Thread&gt;, so the selection is handed
		/// on typed.
		/// </summary>
		private void deleteButton_Click(object sender, RoutedEventArgs e)
		{
			var vm = DataContext as MainWindowVm;
			if (vm != null)
			{
				vm.DeleteTabThreadsCommand.Execute(tabList.SelectedItems.Cast<Thread>());
			}
		}

		/// <summary>
		/// The view model exists only once the browser has closed, so the settings open after that.
		/// </summary>
		private void prefButton_Click(object sender, RoutedEventArgs e)
		{
			if (DataContext == null)
			{
				return;
			}
			var pref = new Pref();
			pref.Owner = this;
			pref.DataContext = DataContext;
			pref.ShowDialog();
		}
	}
}
