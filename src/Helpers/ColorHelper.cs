/*
 * Produces random brushes for the UI. Bright and dark RGB colours are drawn by rejection sampling
 * on perceived luminance, and GetRandomColor picks between them by the application's current theme
 * variant. GetSystemColors collects the solid-colour brushes the Fluent theme defines for that
 * variant. ColorSelector draws from a fixed palette instead. Each class keeps one static Random
 * that all its calls share.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace LanvaTor.Helpers
{
    public class ColorHelper
    {
        private static readonly Random random = new Random();
        public static SolidColorBrush GetRandomBrightColor()
        {
            byte r, g,b ;

            double luminance;
            do
            {
                r = (byte)random.Next(256);
                g = (byte)random.Next(256);
                b = (byte)random.Next(256);

                // Weighted luminance scaled to 0..1. For example, pure red (255,0,0) gives 0.299,
                // so it is redrawn here but accepted by the dark variant.
                luminance = (0.299 * r + 0.587 * g + 0.114 * b) / 255;

            } while (luminance < 0.5);

            return new SolidColorBrush(Color.FromRgb(r, g, b));
        }

        public static SolidColorBrush GetRandomDarkColor()
        {
            byte r, g, b ;

            double luminance;
            do
            {
                r = (byte)random.Next(256);
                g = (byte)random.Next(256);
                b = (byte)random.Next(256);

                // The loop retries until luminance is at most 0.8, so white (1.0) is redrawn. The
                // two ranges overlap, so a colour between 0.5 and 0.8 counts as both bright and
                // dark.
                luminance = (0.299 * r + 0.587 * g + 0.114 * b) / 255;


            } while (luminance > 0.8);

            return new SolidColorBrush(Color.FromRgb(r, g, b));
        }
        public static SolidColorBrush GetRandomColor()
        {
            var color = GetRandomDarkColor();

            // Any variant other than Light, including Dark or a custom variant, keeps the dark
            // pick.
            if (Application.Current.ActualThemeVariant == ThemeVariant.Light)
                color = GetRandomBrightColor();

            return color;
        }

        public static Dictionary<string, SolidColorBrush> GetSystemColors()
        {
            var systemColors = new Dictionary<string, SolidColorBrush>();

            var fluentTheme = Application.Current.Styles.OfType<FluentTheme>().FirstOrDefault();
            if (fluentTheme == null)
            {
                throw new InvalidOperationException("FluentTheme is not found in the application styles.");
            }

            foreach (var themeDictionary in fluentTheme.Resources.ThemeDictionaries.Values)
            {
                if (themeDictionary is IResourceDictionary resourceDictionary)
                {
                    foreach (var resource in resourceDictionary)
                    {
                        if (resource.Key is string key)
                        {
                            // Each key is looked up against the current theme variant, and only
                            // SolidColorBrush values are kept. A key found in several theme
                            // dictionaries is overwritten by the later one.
                            if (resourceDictionary.TryGetResource(key, Application.Current.ActualThemeVariant, out var value))
                            {
                                if (value is SolidColorBrush brush)
                                {
                                    systemColors[key] = brush;
                                }

                            }

                        }

                    }

                }
            }

            return systemColors;

        }


    }

    public class ColorSelector
    {
        private static readonly List<Color> colors = new()
        {
            Colors.Red,
            Colors.Blue,
            Colors.Green,
            Colors.Purple,
            Colors.Orange,
            Colors.Teal,

        };

        private static readonly Random random = new();

        public static Color GetRandomColor()
        {
            // Next(Count) returns 0..Count-1, so the index is always valid and each of the six
            // colours is equally likely.
            var index = random.Next(colors.Count);
            return colors[index];
        }
    }

}
