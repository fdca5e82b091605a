using System.Globalization;
using System.Windows.Data;

namespace VellaVan.App.Utilities;

/// <summary>
/// For a ComboBox's two-way SelectedValue. The option lists are rebuilt on every language change,
/// and a new ItemsSource makes the ComboBox clear its selection for a moment; that null must not
/// be written into the preference (the setters would read it as "auto"). The view model raises
/// the preference again right after the lists, which selects the matching new option.
/// </summary>
public sealed class IgnoreClearedSelectionConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value ?? Binding.DoNothing;
}
