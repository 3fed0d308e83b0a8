// Stand-in for Xamarin.Forms' value types (Color, Size, Rectangle, Thickness, LayoutOptions, GridLength, Font...)
// and the type conversions its XAML loader and bindings make (string -> Color, Thickness, enums...).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    public struct Color
    {
        readonly double r, g, b, a;
        readonly bool isSet;

        /// <summary>
        /// No clamping: components outside 0 to 1 are kept as given, whereas the Xamarin.Forms
        /// Color constructor clamps each one to that range.
        /// </summary>
        public Color(double r, double g, double b, double a) { this.r = r; this.g = g; this.b = b; this.a = a; isSet = true; }
        public Color(double r, double g, double b) : this(r, g, b, 1) { }

        public double R { get { return r; } }
        public double G { get { return g; } }
        public double B { get { return b; } }
        public double A { get { return a; } }

        public static Color FromRgb(int r, int g, int b) { return new Color(r / 255.0, g / 255.0, b / 255.0); }
        public static Color FromRgb(double r, double g, double b) { return new Color(r, g, b); }
        public static Color FromRgba(int r, int g, int b, int a) { return new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0); }
        public static Color FromRgba(double r, double g, double b, double a) { return new Color(r, g, b, a); }

        public static Color FromHex(string hex)
        {
            hex = hex.Trim().TrimStart('#');
            if (hex.Length == 3 || hex.Length == 4)
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            uint v = uint.Parse(hex, NumberStyles.HexNumber);
            if (hex.Length == 6)
                return FromRgba((int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255, 255);
            return FromRgba((int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255, (int)(v >> 24) & 255);
        }

        /// <summary>
        /// This is default(Color): all four channels are 0 and isSet is false, so it is not equal
        /// to Black or Transparent. In Xamarin.Forms, Color.Default reports -1 for each channel.
        /// </summary>
        public static readonly Color Default = default(Color);
        public static readonly Color Transparent = new Color(1, 1, 1, 0);
        public static readonly Color White = FromRgb(255, 255, 255);
        public static readonly Color Black = FromRgb(0, 0, 0);
        public static readonly Color Gray = FromRgb(128, 128, 128);
        public static readonly Color Blue = FromRgb(0, 0, 255);
        public static readonly Color Red = FromRgb(255, 0, 0);
        public static readonly Color Green = FromRgb(0, 128, 0);
        public static readonly Color Aqua = FromRgb(0, 255, 255);
        public static readonly Color Fuchsia = FromRgb(255, 0, 255);
        public static readonly Color Lime = FromRgb(0, 255, 0);
        public static readonly Color Maroon = FromRgb(128, 0, 0);
        public static readonly Color Navy = FromRgb(0, 0, 128);
        public static readonly Color Olive = FromRgb(128, 128, 0);
        public static readonly Color Orange = FromRgb(255, 165, 0);
        public static readonly Color Pink = FromRgb(255, 102, 255);
        public static readonly Color Purple = FromRgb(128, 0, 128);
        public static readonly Color Silver = FromRgb(192, 192, 192);
        public static readonly Color Teal = FromRgb(0, 128, 128);
        public static readonly Color Yellow = FromRgb(255, 255, 0);
        public static readonly Color Brown = FromRgb(165, 42, 42);
        public static readonly Color LightBlue = FromRgb(173, 216, 230);

        public static bool operator ==(Color x, Color y) { return x.Equals(y); }
        public static bool operator !=(Color x, Color y) { return !x.Equals(y); }

        public override bool Equals(object obj)
        {
            if (!(obj is Color))
                return false;
            var o = (Color)obj;
            return o.isSet == isSet && o.r == r && o.g == g && o.b == b && o.a == a;
        }

        public override int GetHashCode() { return (r + g * 3 + b * 7 + a * 11).GetHashCode(); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "[Color: A={0}, R={1}, G={2}, B={3}]", a, r, g, b);
        }
    }

    public struct Size
    {
        public Size(double width, double height) : this() { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
        public static readonly Size Zero = new Size(0, 0);
        public bool IsZero { get { return Width == 0 && Height == 0; } }
        public static bool operator ==(Size a, Size b) { return a.Width == b.Width && a.Height == b.Height; }
        public static bool operator !=(Size a, Size b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Size && (Size)obj == this; }
        public override int GetHashCode() { return Width.GetHashCode() * 397 ^ Height.GetHashCode(); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{{Width={0} Height={1}}}", Width, Height); }
    }

    public struct Point
    {
        public Point(double x, double y) : this() { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public static readonly Point Zero = new Point();
    }

    public struct Rectangle
    {
        public Rectangle(double x, double y, double width, double height) : this() { X = x; Y = y; Width = width; Height = height; }
        public Rectangle(Point loc, Size sz) : this(loc.X, loc.Y, sz.Width, sz.Height) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Left { get { return X; } }
        public double Top { get { return Y; } }
        public double Right { get { return X + Width; } }
        public double Bottom { get { return Y + Height; } }
        public Point Location { get { return new Point(X, Y); } }
        public Size Size { get { return new Size(Width, Height); } }
        public static readonly Rectangle Zero = new Rectangle();
        public static bool operator ==(Rectangle a, Rectangle b) { return a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height; }
        public static bool operator !=(Rectangle a, Rectangle b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Rectangle && (Rectangle)obj == this; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() * 3 ^ Width.GetHashCode() * 7 ^ Height.GetHashCode() * 11; }
    }

    public struct Thickness
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom) : this() { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public double HorizontalThickness { get { return Left + Right; } }
        public double VerticalThickness { get { return Top + Bottom; } }
        public static implicit operator Thickness(double uniformSize) { return new Thickness(uniformSize); }
        public static bool operator ==(Thickness a, Thickness b) { return a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom; }
        public static bool operator !=(Thickness a, Thickness b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Thickness && (Thickness)obj == this; }
        public override int GetHashCode() { return Left.GetHashCode() ^ Top.GetHashCode() * 3 ^ Right.GetHashCode() * 7 ^ Bottom.GetHashCode() * 11; }
    }

    public struct SizeRequest
    {
        public SizeRequest(Size request, Size minimum) : this() { Request = request; Minimum = minimum; }
        public SizeRequest(Size request) : this(request, request) { }
        public Size Request { get; set; }
        public Size Minimum { get; set; }
    }

    [Flags]
    public enum MeasureFlags { None = 0, IncludeMargins = 1 }

    public enum LayoutAlignment { Start = 0, Center = 1, End = 2, Fill = 3 }

    public struct LayoutOptions
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands) : this() { Alignment = alignment; Expands = expands; }
        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }
        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
    }

    public enum GridUnitType { Absolute, Star, Auto }

    public struct GridLength
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        public GridLength(double value, GridUnitType type) : this() { Value = value; GridUnitType = type; }
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }
        public bool IsAbsolute { get { return GridUnitType == GridUnitType.Absolute; } }
        public bool IsAuto { get { return GridUnitType == GridUnitType.Auto; } }
        public bool IsStar { get { return GridUnitType == GridUnitType.Star; } }
        public static readonly GridLength Auto = new GridLength(1, GridUnitType.Auto);
        public static readonly GridLength Star = new GridLength(1, GridUnitType.Star);
        public static implicit operator GridLength(double absoluteValue) { return new GridLength(absoluteValue); }
    }

    [Flags]
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }

    public struct Font
    {
        public string FontFamily { get; private set; }
        public double FontSize { get; private set; }
        public FontAttributes FontAttributes { get; private set; }
        public static Font Default { get { return default(Font); } }
        public static Font SystemFontOfSize(double size, FontAttributes attributes = FontAttributes.None)
        {
            return new Font { FontSize = size, FontAttributes = attributes };
        }
        public static Font OfSize(string name, double size) { return new Font { FontFamily = name, FontSize = size }; }
        public Font WithAttributes(FontAttributes attributes) { var f = this; f.FontAttributes = attributes; return f; }
    }

    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    public enum TextAlignment { Start, Center, End }
    public enum SeparatorVisibility { Default, None }
    public enum StackOrientation { Vertical, Horizontal }
    public enum ScrollOrientation { Vertical, Horizontal, Both }
    public enum Aspect { AspectFit, AspectFill, Fill }
    public enum TargetIdiom { Unsupported, Phone, Tablet, Desktop, TV, Watch }
    public enum TargetPlatform { Other, iOS, Android, WinPhone, Windows }
    public enum NamedSize { Default, Micro, Small, Medium, Large }
    public enum DependencyFetchTarget { GlobalInstance, NewInstance }

    [Flags]
    public enum AbsoluteLayoutFlags { None = 0, XProportional = 1, YProportional = 2, WidthProportional = 4, HeightProportional = 8, PositionProportional = 3, SizeProportional = 12, All = 15 }

    public class Keyboard
    {
        readonly string name;
        Keyboard(string name) { this.name = name; }
        /// <summary>
        /// Each call builds a new instance and Keyboard has no Equals override, so Keyboard.Default
        /// == Keyboard.Default is false here, while Xamarin.Forms returns the same instance on each
        /// call.
        /// </summary>
        public static Keyboard Default { get { return new Keyboard("Default"); } }
        public static Keyboard Numeric { get { return new Keyboard("Numeric"); } }
        public static Keyboard Text { get { return new Keyboard("Text"); } }
        public static Keyboard Email { get { return new Keyboard("Email"); } }
        public static Keyboard Telephone { get { return new Keyboard("Telephone"); } }
        public static Keyboard Url { get { return new Keyboard("Url"); } }
        public static Keyboard Chat { get { return new Keyboard("Chat"); } }
        public override string ToString() { return name; }
    }

    public class Easing
    {
        readonly Func<double, double> f;
        public Easing(Func<double, double> easingFunc) { f = easingFunc; }
        public double Ease(double v) { return f(v); }
        /// <summary>
        /// Linear is the only named curve. Names that Xamarin.Forms provides, such as SinIn or
        /// CubicOut, are absent here, so converting them from XAML throws when GetProperty finds
        /// nothing.
        /// </summary>
        public static readonly Easing Linear = new Easing(x => x);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    // Conversions of bound values and XAML attribute strings to a property's type.
    static class ValueConverter
    {
        public static object ConvertTo(object value, Type type)
        {
            if (value == null || type == typeof(object) || type.IsInstanceOfType(value))
                return value;
            var under = Nullable.GetUnderlyingType(type);
            if (under != null)
                type = under;
            if (type == typeof(string))
                return value is IFormattable ? ((IFormattable)value).ToString(null, CultureInfo.CurrentCulture) : value.ToString();
            var s = value as string;
            if (s != null)
                return FromString(s, type);
            if (type.IsEnum)
                return Enum.ToObject(type, value);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            if (type == typeof(Thickness) && value is double)
                return new Thickness((double)value);
            if (type == typeof(GridLength) && value is double)
                return new GridLength((double)value);
            var implicitOp = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == type && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            if (implicitOp != null)
                return implicitOp.Invoke(null, new[] { value });
            return value;
        }

        static double[] Numbers(string s)
        {
            return s.Split(',').Select(p => double.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
        }

        public static object FromString(string s, Type type)
        {
            var t = s.Trim();
            if (type == typeof(string) || type == typeof(object))
                return s;
            if (type.IsEnum)
                return Enum.Parse(type, t, true);
            if (type == typeof(bool))
                return bool.Parse(t);
            if (type == typeof(DateTime))
                return DateTime.Parse(t, CultureInfo.InvariantCulture);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(t, CultureInfo.InvariantCulture);
            if (type.IsPrimitive || type == typeof(decimal))
                return System.Convert.ChangeType(t, type, CultureInfo.InvariantCulture);
            if (type == typeof(Color))
            {
                if (t.StartsWith("#", StringComparison.Ordinal))
                    return Color.FromHex(t);
                // Only bare names such as Red or red match a field. Color.Red finds none and, like
                // any unknown name, yields Color.Default, whereas the Xamarin.Forms converter
                // accepts the Color. prefix and throws on names it does not know.
                var f = typeof(Color).GetField(t, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                return f != null ? f.GetValue(null) : Color.Default;
            }
            if (type == typeof(Thickness))
            {
                var n = Numbers(t);
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            if (type == typeof(LayoutOptions) || type == typeof(Keyboard) || type == typeof(Easing))
            {
                var name = t.Contains('.') ? t.Substring(t.LastIndexOf('.') + 1) : t;
                var f = type.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                if (f != null)
                    return f.GetValue(null);
                return type.GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase).GetValue(null);
            }
            if (type == typeof(GridLength))
                return ParseGridLength(t);
            if (type == typeof(RowDefinitionCollection))
            {
                var c = new RowDefinitionCollection();
                foreach (var p in t.Split(','))
                    c.Add(new RowDefinition { Height = ParseGridLength(p.Trim()) });
                return c;
            }
            if (type == typeof(ColumnDefinitionCollection))
            {
                var c = new ColumnDefinitionCollection();
                foreach (var p in t.Split(','))
                    c.Add(new ColumnDefinition { Width = ParseGridLength(p.Trim()) });
                return c;
            }
            if (type == typeof(Rectangle))
            {
                var n = Numbers(t);
                return new Rectangle(n[0], n[1], n[2], n[3]);
            }
            if (type == typeof(Point))
            {
                var n = Numbers(t);
                return new Point(n[0], n[1]);
            }
            if (type == typeof(Size))
            {
                var n = Numbers(t);
                return new Size(n[0], n[1]);
            }
            // Always a file source, whereas the Xamarin.Forms converter turns an absolute URI that
            // is not a file URI into a URI image source.
            if (type == typeof(ImageSource))
                return ImageSource.FromFile(t);
            if (type == typeof(WebViewSource))
                return new UrlWebViewSource { Url = t };
            if (type == typeof(Type))
                return Xaml.XamlLoader.ResolveTypeName(t, null, null);
            // Takes only a plain number, such as 14. The Xamarin.Forms font converter also reads
            // named sizes, attributes such as Bold, and a family name.
            if (type == typeof(Font))
                return Font.SystemFontOfSize(double.Parse(t, CultureInfo.InvariantCulture));
            return s;
        }

        static GridLength ParseGridLength(string t)
        {
            if (string.Equals(t, "Auto", StringComparison.OrdinalIgnoreCase))
                return GridLength.Auto;
            if (t.EndsWith("*", StringComparison.Ordinal))
            {
                var n = t.TrimEnd('*');
                return new GridLength(n.Length == 0 ? 1 : double.Parse(n, CultureInfo.InvariantCulture), GridUnitType.Star);
            }
            return new GridLength(double.Parse(t, CultureInfo.InvariantCulture));
        }
    }
}
