/*
 * Fills the two password boxes from the data context. On the apply button, or Return in the
 * password box, it passes the form's settings as a string array to the apply button's command and
 * then closes the window.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace JaneStyleSync2ch.Views
{
	/// <summary>
	/// Pref.xaml の相互作用ロジック
	/// </summary>
	public partial class Pref : Window
	{
		public Pref()
		{
			InitializeComponent();
			this.Loaded +=new RoutedEventHandler(Pref_Loaded);
			this.DataContextChanged +=new DependencyPropertyChangedEventHandler(Pref_DataContextChanged);
		}

		private void Pref_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Members are bound at run time, so a data context without Password or CryptPass
			// throws when it is set.
			dynamic vm = this.DataContext;
			pass.Password = vm.Password;//バインドでは空文字になってしまう
			cryptPass.Password = vm.CryptPass;

		}

		void Pref_Loaded(object sender, RoutedEventArgs e)
		{
			id.Focus();
		}

		private void pass_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// Both arguments are null because applyButton_Click reads neither of them.
				this.applyButton_Click(null, null);
			}
		}

		private void applyButton_Click(object sender, RoutedEventArgs e)
		{

			var command = applyButton.Command;
			// The command reads values by position, so this order is fixed. Booleans are sent as
			// "true" or "false", the fifth entry is always "true", and the combo index is sent as
			// text, "-1" when nothing is selected.
			command.Execute(new string[]
				{
					id.Text, 
					pass.Password, 
					janeTextBox.Text, 
					(fetchDatCheckBox.IsChecked == true)? "true": "false",
					"true",
					(syncPostsCheckBox.IsChecked == true) ? "true": "false",
					(useCryptCheckBox.IsChecked == true) ? "true": "false",
					cryptPass.Password,
					(useKumaCheckBox.IsChecked == true) ? "true": "false",
					(fetchMachiDatCheckBox.IsChecked == true) ? "true": "false",
					(fetchShitarabaDatCheckBox.IsChecked == true) ? "true": "false",
					cryptLevelComboBox.SelectedIndex+"",
					(addFavToTabCheckBox.IsChecked == true) ? "true": "false"
				});
			this.Close();
		}

		private void cancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			var ofd = new OpenFileDialog();
			ofd.FileName = "Jane2ch";
			ofd.DefaultExt = ".exe";
			ofd.Filter = "プログラムファイル(.exe)|*.exe|すべてのファイル|*.*";

			var ret = ofd.ShowDialog();

			if (ret == true)
			{
				janeTextBox.Text = ofd.FileName;
			}

		}

		private void logBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{

		}

		private void useCrypt_Checked(object sender, RoutedEventArgs e)
		{

		}

		private void useSSLCheckBox_Checked(object sender, RoutedEventArgs e)
		{

		}
	}
}
