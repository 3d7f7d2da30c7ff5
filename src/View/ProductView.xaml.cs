/*
 * Code-behind for a product control whose list box passes mouse-wheel scrolling up to the nearest
 * enclosing ScrollViewer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxdaVan.View
{
    public partial class ProductView : UserControl
    {
        public ProductView()
        {
            InitializeComponent();
        }

        private void ListBox_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void ListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the wheel event handled stops the list box's own scroller from consuming it.
            // A fresh copy is then raised on the outer ScrollViewer so the whole view scrolls.
            e.Handled = true;
            MouseWheelEventArgs args = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            args.RoutedEvent = UIElement.MouseWheelEvent;
            args.Source = sender;
            DependencyObject parent = VisualTreeHelper.GetParent(sender as ListBox);
            while (!(parent is ScrollViewer))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            (parent as ScrollViewer).RaiseEvent(args);
        }
    }
}
