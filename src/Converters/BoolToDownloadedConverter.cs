/*
 * Maps a value to an image path for binding: true gives the trash icon, and anything else,
 * including null or a non-bool, gives the download icon. Converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace IxdaVan.Converters
{
    class BoolToDownloadedConverter:IValueConverter
    {
        private const string DOWNLOAD_ICON = "/SolvoMex;component/Images/download.png";
        private const string DELETE_ICON = "/SolvoMex;component/Images/trash.png";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool && (bool) value)
            {
                return DELETE_ICON;
            }
            
            return DOWNLOAD_ICON;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
