/*
 * Maps a boolean to WPF visibility, inverted: true collapses the element, while false, null or any
 * non-bool value shows it.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Net.NetworkInformation;
using System.Windows.Threading;

namespace VellaVan.App.Utilities;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool booleanValue && booleanValue
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Collapsed and Hidden both convert back to true. Any value that is not a Visibility gives
        // false.
        return value is Visibility visibility && visibility != Visibility.Visible;
    }
}
