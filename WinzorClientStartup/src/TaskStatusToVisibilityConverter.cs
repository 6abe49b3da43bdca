/*
 * Maps a task status to Visible only when the status name equals the binding parameter's text, for
 * example InProgress with parameter "InProgress". Anything else, including null or a value that is
 * not a status, gives Hidden. ConvertBack throws, so only one-way bindings work.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TalreVan.WinzorClientStartup
{
    public class TaskStatusToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is TaskStatusState state && state.ToString() == parameter?.ToString())
            {
                return Visibility.Visible;
            }

            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
