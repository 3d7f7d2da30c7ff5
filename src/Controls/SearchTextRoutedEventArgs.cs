/*
 * Routed event arguments carrying a search string, fixed at construction and exposed read-only.
 */
using System.Windows;

namespace IxdaVan.Controls
{
    public class SearchTextRoutedEventArgs : RoutedEventArgs
    {
        private readonly string searchText;

        public SearchTextRoutedEventArgs(RoutedEvent routedEvent, string searchText):base(routedEvent)
        {
            this.searchText = searchText;
        }

        public string SearchText
        {
            get { return searchText; }
        }
    }
}
