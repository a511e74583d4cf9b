/*
 * Picks one of six wind-speed symbol images from a wind speed, with the images supplied through
 * the Level properties, typically set in XAML. The bound value must be a boxed float, or the cast
 * throws. A NaN speed returns null, so no symbol is shown. The conversion only goes one way, and
 * ConvertBack throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace FluxDataVisual.App
{
    public class WindSpeedToSymbolConverter : IValueConverter
    {
        public ImageSource Level0
        {
            get;
            set;
        }
        public ImageSource Level1_2
        {
            get;
            set;
        }
        public ImageSource Level3_4
        {
            get;
            set;
        }
        public ImageSource Level5_6
        {
            get;
            set;
        }
        public ImageSource Level7_8
        {
            get;
            set;
        }
        public ImageSource Level8_12
        {
            get;
            set;
        }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ImageSource image = null;
            float windSpeed = (float)value;
            if (!float.IsNaN(windSpeed))
            {
                // Thresholds are tested in rising order. Up to 0.2 gives Level0, below 3.4
                // Level1_2, below 8 Level3_4, below 13.9 Level5_6, below 20.8 Level7_8, and
                // anything else Level8_12. For example, exactly 8.0 fails the test below 8 and
                // gets Level5_6.
                if (windSpeed <= 0.2f)
                    image = Level0;
                else if (windSpeed < 3.4f)
                    image = Level1_2;
                else if (windSpeed < 8f)
                    image = Level3_4;
                else if (windSpeed < 13.9f)
                    image = Level5_6;
                else if (windSpeed < 20.8f)
                    image = Level7_8;
                else
                    image = Level8_12;
            }
            return image;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
