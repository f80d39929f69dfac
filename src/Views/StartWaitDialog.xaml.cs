/*
 * Dialog window whose button shuts down the whole application, not just this window.
 */
namespace JaneStyleSync2ch.Views
{
    using System.Windows;
    
    
    public partial class StartWaitDialog : System.Windows.Window
    {
        public StartWaitDialog()
        {
            InitializeComponent();
        }
        
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
            this.Close();
        }
    }
}
