/*
 * Collects an email and password, rejects an empty field or a pair that
 * AccountHelper.AccountExists already reports, then fetches the user's library from
 * SolvoMexService and stores the account with it. Success closes the dialog with DialogResult
 * true, which callers check after ShowDialog before reloading data.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Animation;
using IxdaVan.Model;
using IxdaVan.Properties;
using IxdaVan.ViewModel;

namespace IxdaVan.View
{
	/// <summary>
	/// Interaction logic for LoginPopupWindow.xaml
	/// </summary>
	public partial class LoginPopupWindow : Window
	{


		public LoginPopupWindow()
		{
			InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			string email = EmailBox.Text;
			string password = PasswordBox.Password;
			if (String.IsNullOrEmpty(email))
			{
				MessageBox.Show("Please enter email.");
				return;
			}

			if (String.IsNullOrEmpty(password))
			{
				MessageBox.Show("Please enter password.");
				return;
			}

			if (AccountHelper.AccountExists(email, password))
			{
				MessageBox.Show("This account is already registered on this computer!");
				EmailBox.SelectAll();
				EmailBox.Focus();
				return;
			}


			// Inputs stay disabled while the service call runs and are re-enabled on every path
			// that returns without closing the window, so the user can retry.
			EmailBox.IsEnabled = false;
			PasswordBox.IsEnabled = false;

			try
			{
				UserLibrary user = SolvoMexService.Instance.GetUserDetails(email, password);
                // A null result re-enables the inputs and keeps the dialog open without any
                // message from this method.
                if (user == null)
                {
                    EmailBox.IsEnabled = true;
                    PasswordBox.IsEnabled = true;
                    return;
                }
				AccountHelper.SaveAccount(email, password, user);
				DialogResult = true;
				this.Close();
			}
			catch (Exception ex)
			{
                MessageBox.Show("There was an error logging in: " + ex.Message);

                EmailBox.IsEnabled = true;
				PasswordBox.IsEnabled = true;
			}

		}
	}
}
