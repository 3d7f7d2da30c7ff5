/*
 * Code-behind for an account control that only loads its XAML.
 */
using System.Windows.Controls;

namespace IxdaVan.View
{
    public partial class AccountView : UserControl
    {
        public AccountView()
        {
            InitializeComponent();
        }
    }
}
