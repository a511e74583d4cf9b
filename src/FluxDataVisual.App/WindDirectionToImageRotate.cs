/*
 * Turns a wind direction in degrees into an image rotation by adding 180 modulo 360, e.g. 270
 * becomes 90. The value must be a boxed float, and the conversion only goes one way.
 */
using Flux.DSP;
using System;
using System.Windows.Data;

namespace FluxDataVisual.App
{
    public class WindDirectionToImageRotate:IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((float)value + 180d) % 360d;   
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
