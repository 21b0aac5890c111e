// Stand-in for Silverlight: the values, event data and handler delegates that HDViewSL uses.
using System.Reflection;

namespace System.Windows
{
    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public static bool operator ==(Point a, Point b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point a, Point b) => !(a == b);
        public override bool Equals(object o) => o is Point p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { Left = x; Top = y; Width = width; Height = height; }
        public double Left { get; }
        public double Top { get; }
        public double Width { get; }
        public double Height { get; }
        public double Right => Left + Width;
        public double Bottom => Top + Height;
    }

    public enum Visibility { Visible, Collapsed }

    public class RoutedEventArgs : EventArgs { }

    /// <summary>
    /// Silverlight's ExceptionRoutedEventArgs carries the exception in ErrorException. This stub
    /// has no such property, so handlers here get no cause for a failure.
    /// </summary>
    public class ExceptionRoutedEventArgs : RoutedEventArgs { }

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public SizeChangedEventArgs(Size newSize) { NewSize = newSize; }
        public Size NewSize { get; }
    }

    public class StartupEventArgs : EventArgs
    {
        public StartupEventArgs(IDictionary<string, string> initParams) { InitParams = initParams; }
        public IDictionary<string, string> InitParams { get; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }

    public static class Colors
    {
        /// <summary>
        /// Only Black and White are defined here, whereas Silverlight's Colors has many more named
        /// colours. So Parse finds no property for any other name, and the call throws.
        /// </summary>
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255, 255);

        // Reads a colour name, as XAML writes brushes.
        internal static Color Parse(string text) =>
            (Color)typeof(Colors).GetProperty(text, BindingFlags.Public | BindingFlags.Static).GetValue(null);
    }

    public abstract class Brush { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }
}

namespace System.Windows.Input
{
    public enum Key { Unknown, F, Home, Left, Up, Right, Down, PageUp, PageDown, Add, Subtract }

    public class KeyEventArgs : RoutedEventArgs
    {
        public KeyEventArgs(Key key, int platformKeyCode) { Key = key; PlatformKeyCode = platformKeyCode; }
        public Key Key { get; }
        public int PlatformKeyCode { get; }
        public bool Handled { get; set; }
    }

    public class MouseEventArgs : RoutedEventArgs
    {
        readonly Point position;
        public MouseEventArgs(Point position) { this.position = position; }
        // Every element fills the plug-in, so a position is the same for all of them.
        public Point GetPosition(UIElement relativeTo) => position;
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public MouseButtonEventArgs(Point position) : base(position) { }
        public bool Handled { get; set; }
    }

    public class MouseWheelEventArgs : MouseEventArgs
    {
        public MouseWheelEventArgs(Point position, int delta) : base(position) { Delta = delta; }
        public int Delta { get; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
    public delegate void MouseWheelEventHandler(object sender, MouseWheelEventArgs e);
}
