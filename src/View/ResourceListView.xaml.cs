/*
 * Code-behind for a resource list that uses one nullable IsDownloadList property to choose which
 * delete button shows: true shows the download delete button, false the favorite one.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxdaVan.View
{
    public partial class ResourceListView : UserControl
    {
        /// <summary>
        /// The null default leaves both buttons as the XAML sets them until true or false is
        /// assigned.
        /// </summary>
        public static readonly DependencyProperty IsDownloadListProperty = DependencyProperty.Register("IsDownloadList", typeof(bool?), typeof(ResourceListView), new PropertyMetadata(null, new PropertyChangedCallback(IsDownloadListPropertyChangedCallback)));

        private static void IsDownloadListPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            ResourceListView view = (ResourceListView)dependencyObject;
            // Null and empty-text values are ignored, so clearing the property keeps the current
            // button visibility.
            if (dependencyPropertyChangedEventArgs.NewValue == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(dependencyPropertyChangedEventArgs.NewValue.ToString()))
            {
                return;
            }
            if (dependencyPropertyChangedEventArgs.NewValue != dependencyPropertyChangedEventArgs.OldValue)
            {
                if (dependencyPropertyChangedEventArgs.NewValue == null)
                {
                    return;
                }
                view.DeleteDownloadButton.Visibility = (bool)dependencyPropertyChangedEventArgs.NewValue ? Visibility.Visible : Visibility.Hidden;
                // Hidden rather than Collapsed keeps the unused button's space in the layout.
                view.DeleteFavoriteButton.Visibility = !(bool)dependencyPropertyChangedEventArgs.NewValue ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public bool? IsDownloadList
        {
            get { return (bool?)GetValue(IsDownloadListProperty); }
            set { SetValue(IsDownloadListProperty, value); }
        }

        public ResourceListView()
        {
            InitializeComponent();
        }
    }
}
