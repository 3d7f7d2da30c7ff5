/*
 * WPF user control with no code-behind logic beyond loading its XAML.
 */
namespace Solnovia.Framework.UI.Controls {

    /// <summary>
    /// BusyIndicator
    /// </summary>
    public partial class BusyIndicator : System.Windows.Controls.UserControl {

        public BusyIndicator() {
            InitializeComponent();
        }
    }
}
