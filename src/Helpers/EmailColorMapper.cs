/*
 * Gives each distinct email, after lowercasing and trimming, a remembered pair of light and dark
 * colours that share one hue, and returns the one that matches the current theme. Each new hue is
 * placed in the middle of the widest gap between hues already used, then converted from HSL to RGB
 * and stored. A new email, a theme change or a clear rebuilds ColorMap, the bindable
 * email-to-colour snapshot for the current theme.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanvaTor.Helpers
{
    public partial class EmailColorMapper : ObservableObject
    {
        /// <summary>
        /// Item1 is shown on non-Dark themes and Item2 on Dark.
        /// </summary>
        private readonly Dictionary<string,(Color,Color)> _emailColorMap = new();
        private readonly List<double> _usedHues = new();
        private readonly Random _random = new Random();

        /// <summary>
        /// Read once from the application at construction. Setting it afterwards rebuilds ColorMap.
        /// </summary>
        [ObservableProperty]
        private ThemeVariant _currentTheme = Avalonia.Application.Current.ActualThemeVariant;

        [ObservableProperty]
        private ObservableCollection<KeyValuePair<string, Color>> _colorMap = new();

        partial void OnCurrentThemeChanged(ThemeVariant value)
        {
            UpdateColorMap();
        }

        public SolidColorBrush GetColorForEmail(string email)
        {
            // Blank emails get a neutral grey and are not stored.
            if (string.IsNullOrWhiteSpace(email))
            {
                return new SolidColorBrush(CurrentTheme == ThemeVariant.Dark ? Colors.DarkGray : Colors.LightGray);
            }

            email = email.ToLower().Trim();

            if (!_emailColorMap.TryGetValue(email, out var color))
            {

                color = GenerateUniqueColorPair();

                _emailColorMap[email] = color;
                UpdateColorMap();
            }

            return new SolidColorBrush(CurrentTheme == ThemeVariant.Dark ? color.Item2 : color.Item1);

        }

        private (Color, Color) GenerateUniqueColorPair()
        {
            var hue = GetUniqueHue();
            var saturation = _random.NextDouble() * 0.2 + 0.7; // 0.7 to 0.9
            var lightness1 = _random.NextDouble() * 0.2 + 0.7; // 0.7 to 0.9 for light color

            var lightColor = HslToRgb(hue, saturation, lightness1);

            var darkSaturation = _random.NextDouble() * 0.2 + 0.7; // 0.7 to 0.9
            var lightness2 = _random.NextDouble() * 0.15 + 0.1; // 0.1 to 0.25 for dark color

            var darkColor = HslToRgb(hue, darkSaturation, lightness2);

            return (lightColor, darkColor);
        }

        private double GetUniqueHue()
        {
            // After 360 hues the list resets, so hues can repeat. The first hue is random and the
            // second lands 180 degrees away from it.
            if (_usedHues.Count >= 360)
            {
                _usedHues.Clear();
            }

            double hue;
            if (_usedHues.Count == 0)
            {
                hue = _random.NextDouble() * 360;
            }
            else
            {
                _usedHues.Sort();
                double maxGap = 0;
                double maxGapStart = 0;

                for (int i = 0; i < _usedHues.Count; i++)
                {
                    // The last gap wraps around the circle. For example, hues 10 and 300 give gaps
                    // of 290 and 70, so the next hue is 10 + 145 = 155. The modulo folds any
                    // result past 360 back into range.
                    double gap = (i == _usedHues.Count - 1 ? _usedHues[0] + 360 : _usedHues[i + 1]) - _usedHues[i];
                    if (gap > maxGap)
                    {
                        maxGap = gap;
                        maxGapStart = _usedHues[i];
                    }
                }

                hue = (maxGapStart + maxGap / 2) % 360;
            }

            _usedHues.Add(hue);
            return hue;
        }

        /// <summary>
        /// HSL-to-RGB conversion with hue in degrees and s, l in 0..1. The byte casts truncate each
        /// channel rather than rounding it.
        /// </summary>
        private Color HslToRgb(double h, double s, double l)
        {
            h /= 360;

            double r, g, b;

            if (s == 0)
            {
                r = g = b = l;
            }
            else
            {
                double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
                double p = 2 * l - q;
                r = HueToRgb(p, q, h + 1.0 / 3);
                g = HueToRgb(p, q, h);
                b = HueToRgb(p, q, h - 1.0 / 3);
            }

            return Color.FromRgb(
                (byte)(r * 255),
                (byte)(g * 255),
                (byte)(b * 255)
            );
        }

        private double HueToRgb(double p, double q, double t)
        {
            // Callers pass h plus or minus 1/3, which can fall outside 0..1, so t is wrapped back
            // into that range first.
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 1.0 / 2) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }

        private void UpdateColorMap()
        {
            // A new collection replaces the old one so that the property-changed notification
            // fires.
            ColorMap = new ObservableCollection<KeyValuePair<string, Color>>(
                _emailColorMap.Select(kvp => new KeyValuePair<string, Color>(
                    kvp.Key,
                    CurrentTheme == ThemeVariant.Dark ? kvp.Value.Item2 : kvp.Value.Item1
                ))
            );
        }

        [RelayCommand]
        private void ClearColors()
        {
            // Clearing the hues as well lets the next email start again from a random hue.
            _emailColorMap.Clear();
            _usedHues.Clear();
            UpdateColorMap();
        }
    }

}
