using System;
using System.Diagnostics;
using System.Windows;

namespace IxdaVan.View
{
    /// <summary>
    /// Shown for a resource that is not a video or an audio: its share link, which opens the way
    /// the share commands open theirs.
    /// </summary>
    public partial class NoVideoDialog : Window
    {
        private readonly string _shareUrl;

        public NoVideoDialog(string shareUrl)
        {
            InitializeComponent();
            _shareUrl = shareUrl;
            ShareLinkText.Text = shareUrl;
        }

        private void ShareLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(_shareUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
