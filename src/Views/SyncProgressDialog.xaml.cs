/*
 * Dialog window whose button only closes this window; the application keeps running.
 */
namespace JaneStyleSync2ch.Views
{
    using System.Windows;
    
    
    public partial class SyncProgressDialog : System.Windows.Window
    {
        public SyncProgressDialog()
        {
            InitializeComponent();
        }
        
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
