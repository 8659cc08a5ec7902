using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanvaTor.Helpers
{
    /// <summary>
    /// Recolours message HTML for a dark preview by swapping known light backgrounds and dark text
    /// colours, then forcing theme colours through an !important style.
    /// </summary>
    public static class ThemeHelper
    {
        // ✅ Define sets for background (light) and text (dark) colors
        private static readonly HashSet<string> LightBackgroundColors = new HashSet<string>
        {
            "#ffffff", "#f1f1f1", "#f5f5f5", "#f8f8f8", "#fafafa", "#e8e8e8", "#eeeeee", "#e5e5e5", "#f0f0f0", "#f9f9f9"
        };

        /// <summary>
        /// Matched exactly as text, so shorthand forms such as #000 or #fff, and named colours, are
        /// left alone.
        /// </summary>
        private static readonly HashSet<string> DarkTextColors = new HashSet<string>
        {
            "#000000", "#333333", "#555555", "#666666", "#777777", "#222222", "#444444", "#111111", "#0a0a0a", "#292929"
        };

        public static string ConvertToDarkTheme(string html, string backgroundColor, string foregroundColor)
        {
            if (string.IsNullOrEmpty(html))
                throw new ArgumentException("HTML content cannot be null or empty.", nameof(html));

            if (string.IsNullOrEmpty(backgroundColor) || string.IsNullOrEmpty(foregroundColor))
                throw new ArgumentException("Background and foreground colors cannot be null or empty.");

            // Wrapping comes first so InjectGlobalStyle always has an html tag to attach a head
            // to.
            html = WrapHtmlContent(html); // ✅ Ensure valid HTML structure

            // Replace only selected background colors
            foreach (var bgColor in LightBackgroundColors)
            {
                // The background pass runs first; the text pass below leaves background colours
                // alone.
                html = ReplaceColor(html, bgColor, backgroundColor, isBackground: true);
            }

            // Replace only selected text colors
            foreach (var textColor in DarkTextColors)
            {
                html = ReplaceColor(html, textColor, foregroundColor, isBackground: false);
            }

            // ✅ Inject global styles with !important
            html = InjectGlobalStyle(html, backgroundColor, foregroundColor);

            // ✅ Ensure anchor links use correct text color
            html = ReplaceAnchorColors(html, foregroundColor);

            return html;
        }

        /// <summary>
        /// Ensure the HTML is properly formatted for WebView rendering.
        /// </summary>
        private static string WrapHtmlContent(string html)
        {
            bool hasHtmlTag = Regex.IsMatch(html, @"<html[^>]*>", RegexOptions.IgnoreCase);
            bool hasBodyTag = Regex.IsMatch(html, @"<body[^>]*>", RegexOptions.IgnoreCase);

            // ✅ Case 1: No <html> and no <body> → Wrap everything
            if (!hasHtmlTag && !hasBodyTag)
            {
                return $"<html><head></head><body>{html}</body></html>";
            }

            // ✅ Case 2: Has <body> but missing <html> → Wrap in <html>
            if (!hasHtmlTag && hasBodyTag)
            {
                return $"<html><head></head>{html}</html>";
            }

            // ✅ Case 3: Has <html> but missing <body> → Insert <body> after <html> (and <head>)
            if (hasHtmlTag && !hasBodyTag)
            {
                // The head pattern has no Singleline option, so a head spanning several lines is
                // not skipped over and body is placed straight after the html tag.
                return Regex.Replace(html, @"(<html[^>]*>\s*(?:<head>.*?</head>)?\s*)", "$1<body>", RegexOptions.IgnoreCase) + "</body>";
            }

            // Case 4: Already has both <html> and <body> → No changes
            return html;
        }

        /// <summary>
        /// Replace colors while preserving the full style attribute syntax.
        /// </summary>
        private static string ReplaceColor(string html, string oldColor, string newColor, bool isBackground)
        {
            // The colour is placed into the pattern unescaped and matched as a prefix, so #ffffff
            // also matches the start of a longer token such as #ffffff80.
            string pattern = isBackground
                ? @"(background(?:-color)?\s*:\s*)(" + oldColor + ")"
                : @"((?<!-)color\s*:\s*)(" + oldColor + ")";

            return Regex.Replace(html, pattern, match =>
            {
                string prefix = match.Groups[1].Value; // Keep 'background: ' or 'color: '
                // The match ends at the colour itself, so this check is only true when no text
                // follows it.
                string suffix = match.Value.EndsWith("!important") ? " !important" : ""; // Preserve !important
                return prefix + newColor + suffix;
            }, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Injects a global dark theme style into the <head> section.
        /// </summary>
        private static string InjectGlobalStyle(string html, string backgroundColor, string foregroundColor)
        {
            string globalStyle = $@"
            <style>
                body, div, p {{
                    background-color: {backgroundColor} !important;
                    color: {foregroundColor} !important;
                }}
            </style>";

            // ✅ Ensure `<head>` exists before injecting
            if (Regex.IsMatch(html, @"<head[^>]*>", RegexOptions.IgnoreCase))
            {
                // Every head tag gets the style, including heads inside nested or malformed
                // markup.
                return Regex.Replace(html, @"(<head[^>]*>)", $"$1{globalStyle}", RegexOptions.IgnoreCase);
            }
            else
            {
                return Regex.Replace(html, @"(<html[^>]*>)", $"$1<head>{globalStyle}</head>", RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// Ensures that anchor tags(`<a>`) have the correct text color in dark mode.
        /// </summary>
        private static string ReplaceAnchorColors(string html, string foregroundColor)
        {
            // Anchors with no attributes ("<a>") do not match and are left as they are.
            return Regex.Replace(html, @"<a\s+([^>]*)>", match =>
            {
                string attributes = match.Groups[1].Value;

                // ✅ If there's no style attribute, add one
                if (!Regex.IsMatch(attributes, @"(?<![-\w])style\s*=", RegexOptions.IgnoreCase))
                {
                    attributes += $" style=\"color: {foregroundColor} !important;\"";
                }
                else
                {
                    // ✅ Modify existing style attribute
                    attributes = Regex.Replace(attributes, @"(style\s*=\s*""[^""]*)""", $"$1; color: {foregroundColor} !important;\"");
                }

                return $"<a {attributes}>";
            }, RegexOptions.IgnoreCase);
        }
    }
}
