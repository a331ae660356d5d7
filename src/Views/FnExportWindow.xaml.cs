/*
 * Binds the window directly to the passed main view model, so everything it shows comes from that
 * shared object; the window only handles closing.
 */
using System.Windows;
using EvvoDex.ViewModels;

namespace EvvoDex.Views
{
    public partial class FnExportWindow : Window
    {
        public FnExportWindow(MainViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
