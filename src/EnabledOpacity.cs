/*
 * Turns a bool into an opacity for bindings: true gives 1.0, and false or any non-bool gives 0.5.
 * Converting back is not supported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvmeDor;

public sealed class EnabledOpacity : IValueConverter
{
    public static readonly EnabledOpacity Instance = new();
    public object Convert(object v, Type t, object p, CultureInfo c) => v is bool b && b ? 1.0 : 0.5;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
