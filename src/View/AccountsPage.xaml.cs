namespace IxdaVan.View
{
  using System.Windows.Controls;
  using System.Windows;
  /// <summary>
  /// Interaction logic for AccountsPage.xaml
  /// </summary>
  public partial class AccountsPage : UserControl
  {
    public AccountsPage()
    {
      // InitializeComponent builds the controls declared in AccountsPage.xaml.
      InitializeComponent();
    }
  }
}
