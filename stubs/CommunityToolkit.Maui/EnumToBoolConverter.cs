// Stand-in for CommunityToolkit.Maui: EnumToBoolConverter, written from the callers in this repository; not the library's code.
using System.Globalization;

namespace CommunityToolkit.Maui.Converters;

/// <summary>
/// True when the bound enum value equals the ConverterParameter. Written in XAML as a markup
/// extension ({toolkit:EnumToBoolConverter}), so it hands itself out.
/// </summary>
[AcceptEmptyServiceProvider]
public class EnumToBoolConverter : IValueConverter, IMarkupExtension<EnumToBoolConverter>
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Equals(value, parameter);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();

    public EnumToBoolConverter ProvideValue(IServiceProvider serviceProvider) => this;

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => this;
}
