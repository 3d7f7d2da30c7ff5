/*
 * Hosts the main view; closing it runs MainViewModel's CloseCommand, so its DataContext must be a
 * MainViewModel.
 */
using System.ComponentModel;
using System.Windows;
using IxdaVan.ViewModel;

namespace IxdaVan
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ((MainViewModel)DataContext).CloseCommand.Execute(null);
        }
    }
}
