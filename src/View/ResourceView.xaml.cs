/*
 * Code-behind for a resource control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace IxdaVan.View
{
    public partial class ResourceView : UserControl
    {
        public ResourceView()
        {
            InitializeComponent();
        }
    }
}
