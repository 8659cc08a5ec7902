/*
 * Defines an attached Avalonia property that lets any control carry a second control as overlay
 * content, read and written through the static getter and setter.
 */
using Avalonia;
using Avalonia.Controls;

namespace LanvaTor.Helpers
{
    public class OverlayHelper
    {
        /// <summary>
        /// Registered with OverlayHelper as owner, attachable to Control hosts and holding a
        /// Control value.
        /// </summary>
        public static readonly AttachedProperty<Control> OverlayContentProperty =
            AvaloniaProperty.RegisterAttached<OverlayHelper, Control, Control>("OverlayContent");

        public static void SetOverlayContent(Control element, Control value)
        {
            element.SetValue(OverlayContentProperty, value);
        }

        public static Control GetOverlayContent(Control element)
        {
            return element.GetValue(OverlayContentProperty);
        }
    }
}
