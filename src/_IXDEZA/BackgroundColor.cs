/*
 * Turns two 24-bit 0xRRGGBB integers into a frozen WPF brush that views can bind to through the
 * Brush property. Equal colours give a solid brush and different colours give a vertical gradient,
 * while StartColor, EndColor and Name keep the inputs as given.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace _IXDEZA
{
    public class BackgroundColor : INotifyPropertyChanged
    {
        public int StartColor { get; private set; }
        public int EndColor { get; private set; }
        public string Name { get; private set; }

        Brush brush;

        public event PropertyChangedEventHandler PropertyChanged;

        public Brush Brush
        {
            get { return brush;}
            private set { brush = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Brush"));
            }
        }

        public BackgroundColor()
        {
        }

        /// <summary>
        /// Both colours must lie in 0 to 0xFFFFFF, and anything else throws before any property is
        /// set.
        /// </summary>
        public BackgroundColor(int startColor, int endColor, string name)
        {
            if(startColor < 0 || startColor > 0xffffff)
            {
                throw new ArgumentOutOfRangeException("startColor", startColor, "颜色值必须在0-16777215之间");
            }

            if (endColor < 0 || endColor > 0xffffff)
            {
                throw new ArgumentOutOfRangeException("endColor", endColor, "颜色值必须在0-16777215之间");
            }

            Name = name;
            StartColor = startColor;
            EndColor = endColor;

            // Splits the integer into channels by repeated division by 256: 0x438EDB gives blue
            // 0xDB, leaves 0x438E, which gives green 0x8E and red 0x43.
            byte b = (byte)(startColor % 256);
            int g_r = startColor / 256;
            byte g = (byte)(g_r % 256);
            var color1 = Color.FromRgb((byte)(g_r / 256), g, b);

            if (startColor == endColor)
            {
                Brush = new SolidColorBrush(color1);
            }
            else
            {
                byte b2 = (byte)(endColor % 256);
                var g_r2 = endColor / 256;
                byte g2 = (byte)(g_r2 % 256);
                var color2 = Color.FromRgb((byte)(g_r2 / 256), g2, b2);

                // An angle of 90 degrees runs the gradient from the start colour at the top to the
                // end colour at the bottom.
                Brush = new LinearGradientBrush(color1, color2, 90);
            }
            // Freezing makes the brush immutable, so it can be shared across threads and bindings.
            Brush.Freeze();
        }
    }
}
