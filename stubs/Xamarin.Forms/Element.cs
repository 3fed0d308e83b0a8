// Stand-in for Xamarin.Forms' Element, VisualElement and View: the element tree (Parent, children, inherited
// BindingContext, resources and styles) and the measure/arrange calls into the overrides.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    public abstract class Element : BindableObject
    {
        Element parent;
        internal readonly List<Element> LogicalChildren = new List<Element>();
        internal Dictionary<string, object> NameScope;

        public event EventHandler<ElementEventArgs> ChildAdded;
        public event EventHandler<ElementEventArgs> ChildRemoved;

        public string StyleId { get; set; }
        public string ClassId { get; set; }
        public string AutomationId { get; set; }

        public Element Parent
        {
            get { return parent; }
            set
            {
                if (parent == value)
                    return;
                parent = value;
                if (parent != null)
                    SetInheritedBindingContext(parent.BindingContext);
                ApplyStylesDeep(this);
                OnParentSet();
            }
        }

        static void ApplyStylesDeep(Element e)
        {
            var ve = e as VisualElement;
            if (ve != null)
                ve.ApplyImplicitStyle();
            e.ResolveDynamicResources();
            foreach (var c in e.LogicalChildren.ToList())
                ApplyStylesDeep(c);
        }

        protected virtual void OnParentSet()
        {
            OnPropertyChanged("Parent");
        }

        protected virtual void OnChildAdded(Element child)
        {
            child.Parent = this;
            var handler = ChildAdded;
            if (handler != null)
                handler(this, new ElementEventArgs(child));
        }

        protected virtual void OnChildRemoved(Element child)
        {
            child.Parent = null;
            var handler = ChildRemoved;
            if (handler != null)
                handler(this, new ElementEventArgs(child));
        }

        internal void AddLogicalChild(Element child, int index = -1)
        {
            if (index < 0 || index > LogicalChildren.Count)
                LogicalChildren.Add(child);
            else
                LogicalChildren.Insert(index, child);
            OnChildAdded(child);
        }

        internal void RemoveLogicalChild(Element child)
        {
            if (LogicalChildren.Remove(child))
                OnChildRemoved(child);
        }

        protected override void OnBindingContextChanged()
        {
            foreach (var child in LogicalChildren.ToList())
                child.SetInheritedBindingContext(BindingContext);
            base.OnBindingContextChanged();
        }

        internal virtual ResourceDictionary OwnResources { get { return null; } }

        internal override object FindResource(string key)
        {
            for (Element e = this; e != null; e = e.Parent)
            {
                var rd = e.OwnResources;
                object value;
                if (rd != null && rd.TryGetValue(key, out value))
                    return value;
            }
            return ResourceLookup.FromApplication(key);
        }

        public object FindByName(string name)
        {
            for (Element e = this; e != null; e = e.Parent)
            {
                object value;
                if (e.NameScope != null)
                    return e.NameScope.TryGetValue(name, out value) ? value : null;
            }
            return null;
        }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            return (T)element.FindByName(name);
        }
    }

    public class ElementEventArgs : EventArgs
    {
        public ElementEventArgs(Element element) { Element = element; }
        public Element Element { get; private set; }
    }

    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused) { VisualElement = visualElement; IsFocused = isFocused; }
        public VisualElement VisualElement { get; private set; }
        public bool IsFocused { get; private set; }
    }

    public class VisualElement : Element
    {
        static void Remeasure(BindableObject b, object o, object n) { ((VisualElement)b).InvalidateMeasureInternal(); }

        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create("BackgroundColor", typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create("IsVisible", typeof(bool), typeof(VisualElement), true, propertyChanged: Remeasure);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create("IsEnabled", typeof(bool), typeof(VisualElement), true);
        /// <summary>
        /// Opacity is not coerced in this stub, so a value outside 0 to 1 is stored as given;
        /// Xamarin.Forms clamps Opacity into that range.
        /// </summary>
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create("Opacity", typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create("WidthRequest", typeof(double), typeof(VisualElement), -1d, propertyChanged: Remeasure);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create("HeightRequest", typeof(double), typeof(VisualElement), -1d, propertyChanged: Remeasure);
        public static readonly BindableProperty MinimumWidthRequestProperty = BindableProperty.Create("MinimumWidthRequest", typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create("MinimumHeightRequest", typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create("TranslationX", typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create("TranslationY", typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty RotationProperty = BindableProperty.Create("Rotation", typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create("Scale", typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create("InputTransparent", typeof(bool), typeof(VisualElement), false);
        public static readonly BindableProperty StyleProperty = BindableProperty.Create("Style", typeof(Style), typeof(VisualElement), null,
            propertyChanged: (b, o, n) => ((VisualElement)b).ApplyStyle((Style)n));

        ResourceDictionary resources;
        bool measuring;
        bool explicitStyle;
        Style implicitStyle;
        internal bool LayoutDirty = true;
        bool inLayout;

        // One layout pass of a page or layout: its children in its size less its padding, never re-entered
        internal bool LayoutChildrenWithin(Thickness p, Action<double, double, double, double> layoutChildren)
        {
            LayoutDirty = false;
            if (inLayout || Width <= 0 || Height <= 0)
                return false;
            inLayout = true;
            try
            {
                layoutChildren(p.Left, p.Top, Math.Max(0, Width - p.HorizontalThickness), Math.Max(0, Height - p.VerticalThickness));
            }
            finally
            {
                inLayout = false;
            }
            return true;
        }

        public event EventHandler<FocusEventArgs> Focused;
        public event EventHandler<FocusEventArgs> Unfocused;
        public event EventHandler SizeChanged;
        public event EventHandler MeasureInvalidated;

        public VisualElement()
        {
            Width = -1;
            Height = -1;
            X = -1;
            Y = -1;
        }

        public Color BackgroundColor { get { return (Color)GetValue(BackgroundColorProperty); } set { SetValue(BackgroundColorProperty, value); } }
        public bool IsVisible { get { return (bool)GetValue(IsVisibleProperty); } set { SetValue(IsVisibleProperty, value); } }
        public bool IsEnabled { get { return (bool)GetValue(IsEnabledProperty); } set { SetValue(IsEnabledProperty, value); } }
        public double Opacity { get { return (double)GetValue(OpacityProperty); } set { SetValue(OpacityProperty, value); } }
        public double WidthRequest { get { return (double)GetValue(WidthRequestProperty); } set { SetValue(WidthRequestProperty, value); } }
        public double HeightRequest { get { return (double)GetValue(HeightRequestProperty); } set { SetValue(HeightRequestProperty, value); } }
        public double MinimumWidthRequest { get { return (double)GetValue(MinimumWidthRequestProperty); } set { SetValue(MinimumWidthRequestProperty, value); } }
        public double MinimumHeightRequest { get { return (double)GetValue(MinimumHeightRequestProperty); } set { SetValue(MinimumHeightRequestProperty, value); } }
        public double TranslationX { get { return (double)GetValue(TranslationXProperty); } set { SetValue(TranslationXProperty, value); } }
        public double TranslationY { get { return (double)GetValue(TranslationYProperty); } set { SetValue(TranslationYProperty, value); } }
        public double Rotation { get { return (double)GetValue(RotationProperty); } set { SetValue(RotationProperty, value); } }
        public double Scale { get { return (double)GetValue(ScaleProperty); } set { SetValue(ScaleProperty, value); } }
        public bool InputTransparent { get { return (bool)GetValue(InputTransparentProperty); } set { SetValue(InputTransparentProperty, value); } }
        public Style Style { get { return (Style)GetValue(StyleProperty); } set { SetValue(StyleProperty, value); } }

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
            set { resources = value; }
        }

        internal override ResourceDictionary OwnResources { get { return resources; } }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public Rectangle Bounds { get { return new Rectangle(X, Y, Width, Height); } }
        public bool IsFocused { get; private set; }

        public INavigation Navigation
        {
            get { return NavigationImpl.For(this); }
        }

        /// <summary>
        /// Focus always marks the element focused and returns true at once, with no platform
        /// renderer asked; in Xamarin.Forms the platform handles the request and the result tells
        /// whether focus was taken.
        /// </summary>
        public bool Focus()
        {
            if (!IsFocused)
            {
                IsFocused = true;
                var handler = Focused;
                if (handler != null)
                    handler(this, new FocusEventArgs(this, true));
            }
            return true;
        }

        public void Unfocus()
        {
            if (IsFocused)
            {
                IsFocused = false;
                var handler = Unfocused;
                if (handler != null)
                    handler(this, new FocusEventArgs(this, false));
            }
        }

        /// <summary>
        /// Both do nothing in this stub, so property changes between them are not batched; in
        /// Xamarin.Forms they bracket a batch of changes to the element.
        /// </summary>
        public void BatchBegin() { }
        public void BatchCommit() { }

        // Measuring: Measure -> GetSizeRequest -> OnMeasure -> OnSizeRequest, as in Xamarin.Forms.
        public SizeRequest Measure(double widthConstraint, double heightConstraint, MeasureFlags flags = MeasureFlags.None)
        {
            var view = this as View;
            bool margins = (flags & MeasureFlags.IncludeMargins) != 0 && view != null;
            var m = margins ? view.Margin : new Thickness(0);
            var r = GetSizeRequest(Math.Max(0, widthConstraint - m.HorizontalThickness), Math.Max(0, heightConstraint - m.VerticalThickness));
            if (margins)
                r = new SizeRequest(new Size(r.Request.Width + m.HorizontalThickness, r.Request.Height + m.VerticalThickness),
                    new Size(r.Minimum.Width + m.HorizontalThickness, r.Minimum.Height + m.VerticalThickness));
            return r;
        }

        public virtual SizeRequest GetSizeRequest(double widthConstraint, double heightConstraint)
        {
            SizeRequest r;
            if (measuring)
                r = new SizeRequest(new Size(Math.Max(0, WidthRequest), Math.Max(0, HeightRequest)));
            else
            {
                measuring = true;
                try
                {
                    r = OnMeasure(widthConstraint, heightConstraint);
                }
                finally
                {
                    measuring = false;
                }
            }
            var req = r.Request;
            var min = r.Minimum;
            if (WidthRequest >= 0) { req.Width = WidthRequest; min.Width = WidthRequest; }
            if (HeightRequest >= 0) { req.Height = HeightRequest; min.Height = HeightRequest; }
            if (MinimumWidthRequest >= 0) min.Width = MinimumWidthRequest;
            if (MinimumHeightRequest >= 0) min.Height = MinimumHeightRequest;
            min.Width = Math.Min(min.Width, req.Width);
            min.Height = Math.Min(min.Height, req.Height);
            return new SizeRequest(req, min);
        }

        protected virtual SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            return OnSizeRequest(widthConstraint, heightConstraint);
        }

        protected virtual SizeRequest OnSizeRequest(double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(NativeSize(widthConstraint, heightConstraint));
        }

        // What a renderer would answer: a rough size of the text or control.
        internal virtual Size NativeSize(double widthConstraint, double heightConstraint)
        {
            return new Size(40, 40);
        }

        internal static Size TextSize(string text, double fontSize, double widthConstraint)
        {
            if (fontSize <= 0)
                fontSize = 14;
            double w = (text ?? "").Length * fontSize * 0.55;
            int lines = 1;
            if (!double.IsInfinity(widthConstraint) && widthConstraint > 0 && w > widthConstraint)
            {
                lines = (int)Math.Ceiling(w / widthConstraint);
                w = widthConstraint;
            }
            return new Size(w, lines * fontSize * 1.3);
        }

        protected virtual void InvalidateMeasure()
        {
            InvalidateMeasureInternal();
        }

        internal void InvalidateMeasureInternal()
        {
            var handler = MeasureInvalidated;
            if (handler != null)
                handler(this, EventArgs.Empty);
            LayoutDirty = true;
            var p = Parent as VisualElement;
            if (p != null)
                p.ChildMeasureInvalidated();
            LayoutScheduler.Schedule();
        }

        internal virtual void ChildMeasureInvalidated()
        {
            InvalidateMeasureInternal();
        }

        // Xamarin.Forms' VisualElement.Layout(Rectangle), named otherwise here: in the project's Layout subclasses the
        // static Layout.LayoutChildIntoBoundingRegion(...) would bind to a member named Layout.
        internal void Arrange(Rectangle bounds)
        {
            bool sizeChanged = bounds.Width != Width || bounds.Height != Height;
            X = bounds.X;
            Y = bounds.Y;
            Width = bounds.Width;
            Height = bounds.Height;
            if (sizeChanged)
            {
                SizeAllocated(bounds.Width, bounds.Height);
                var handler = SizeChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }

        internal void SizeAllocated(double width, double height)
        {
            OnSizeAllocated(width, height);
        }

        protected virtual void OnSizeAllocated(double width, double height)
        {
        }

        internal virtual void RedoLayout()
        {
            LayoutDirty = false;
        }

        internal void ApplyImplicitStyle()
        {
            if (explicitStyle)
                return;
            Style found = null;
            for (var t = GetType(); t != null && t != typeof(Element) && found == null; t = t.BaseType)
            {
                var s = FindResource(t.FullName) as Style;
                if (s != null && (t == GetType() || s.ApplyToDerivedTypes))
                    found = s;
            }
            if (found != null && found != implicitStyle)
            {
                implicitStyle = found;
                found.ApplyTo(this);
            }
        }

        /// <summary>
        /// Replacing or clearing Style leaves the previous style's values on the element in this
        /// stub; Xamarin.Forms unapplies the old style before the new one takes effect.
        /// </summary>
        void ApplyStyle(Style style)
        {
            explicitStyle = style != null;
            if (style != null)
                style.ApplyTo(this);
        }
    }

    public interface IGestureRecognizer : INotifyPropertyChanged
    {
    }

    public class GestureRecognizer : Element, IGestureRecognizer
    {
    }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create("Command", typeof(System.Windows.Input.ICommand), typeof(TapGestureRecognizer), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create("CommandParameter", typeof(object), typeof(TapGestureRecognizer), null);
        public static readonly BindableProperty NumberOfTapsRequiredProperty = BindableProperty.Create("NumberOfTapsRequired", typeof(int), typeof(TapGestureRecognizer), 1);

        public System.Windows.Input.ICommand Command { get { return (System.Windows.Input.ICommand)GetValue(CommandProperty); } set { SetValue(CommandProperty, value); } }
        public object CommandParameter { get { return GetValue(CommandParameterProperty); } set { SetValue(CommandParameterProperty, value); } }
        public int NumberOfTapsRequired { get { return (int)GetValue(NumberOfTapsRequiredProperty); } set { SetValue(NumberOfTapsRequiredProperty, value); } }

        public event EventHandler Tapped;

        /// <summary>
        /// SendTapped acts on every call whatever NumberOfTapsRequired is, and Tapped gets
        /// EventArgs.Empty; Xamarin.Forms passes TappedEventArgs carrying CommandParameter.
        /// </summary>
        internal void SendTapped(View sender)
        {
            var cmd = Command;
            if (cmd != null && cmd.CanExecute(CommandParameter))
                cmd.Execute(CommandParameter);
            var handler = Tapped;
            if (handler != null)
                handler(sender, EventArgs.Empty);
        }
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create("HorizontalOptions", typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create("VerticalOptions", typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty MarginProperty = BindableProperty.Create("Margin", typeof(Thickness), typeof(View), default(Thickness),
            propertyChanged: (b, o, n) => ((View)b).InvalidateMeasureInternal());

        readonly ObservableCollection<IGestureRecognizer> gestureRecognizers = new ObservableCollection<IGestureRecognizer>();

        public View()
        {
            // Only added recognizers are handled here, getting this view as Parent; removed ones
            // keep it, whereas Xamarin.Forms sets the Parent of removed recognizers back to null.
            gestureRecognizers.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (var g in e.NewItems.OfType<Element>())
                    {
                        g.Parent = this;
                    }
            };
        }

        public LayoutOptions HorizontalOptions { get { return (LayoutOptions)GetValue(HorizontalOptionsProperty); } set { SetValue(HorizontalOptionsProperty, value); } }
        public LayoutOptions VerticalOptions { get { return (LayoutOptions)GetValue(VerticalOptionsProperty); } set { SetValue(VerticalOptionsProperty, value); } }
        public Thickness Margin { get { return (Thickness)GetValue(MarginProperty); } set { SetValue(MarginProperty, value); } }
        public IList<IGestureRecognizer> GestureRecognizers { get { return gestureRecognizers; } }

        protected override void OnBindingContextChanged()
        {
            foreach (var g in gestureRecognizers.OfType<BindableObject>())
                g.SetInheritedBindingContext(BindingContext);
            base.OnBindingContextChanged();
        }
    }

    public static class ViewExtensions
    {
        /// <summary>
        /// These set the end value at once and ignore length and easing, so the returned task is
        /// already complete; Xamarin.Forms animates the property over length milliseconds.
        /// </summary>
        public static System.Threading.Tasks.Task<bool> RelRotateTo(this VisualElement view, double drotation, uint length = 250, Easing easing = null)
        {
            view.Rotation += drotation;
            return System.Threading.Tasks.Task.FromResult(true);
        }

        public static System.Threading.Tasks.Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null)
        {
            view.Rotation = rotation;
            return System.Threading.Tasks.Task.FromResult(true);
        }

        public static System.Threading.Tasks.Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null)
        {
            view.Opacity = opacity;
            return System.Threading.Tasks.Task.FromResult(true);
        }

        public static System.Threading.Tasks.Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing easing = null)
        {
            view.TranslationX = x;
            view.TranslationY = y;
            return System.Threading.Tasks.Task.FromResult(true);
        }
    }

    public class ResourceDictionary : Dictionary<string, object>
    {
        public ResourceDictionary() : base(StringComparer.Ordinal) { }

        public void Add(Style implicitStyle)
        {
            this[implicitStyle.TargetType.FullName] = implicitStyle;
        }

        /// <summary>
        /// MergedWith is stored but never read: Element.FindResource and ResourceLookup look only
        /// at a dictionary's own keys, while Xamarin.Forms also searches the merged dictionary.
        /// </summary>
        public ResourceDictionary MergedWith { get; set; }
    }

    static class ResourceLookup
    {
        public static object FromApplication(string key)
        {
            var app = Application.Current;
            object value;
            if (app != null && app.OwnResources != null && app.OwnResources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }

    [ContentProperty("Setters")]
    public sealed class Style
    {
        public Style(Type targetType)
        {
            TargetType = targetType;
            Setters = new List<Setter>();
        }

        public Type TargetType { get; private set; }
        public Style BasedOn { get; set; }
        public string BaseResourceKey { get; set; }
        public bool ApplyToDerivedTypes { get; set; }
        /// <summary>
        /// CanCascade and Class are kept but ApplyTo below reads neither; in Xamarin.Forms a style
        /// with a Class applies to elements whose StyleClass names it.
        /// </summary>
        public bool CanCascade { get; set; }
        public IList<Setter> Setters { get; private set; }
        public string Class { get; set; }

        internal void ApplyTo(BindableObject target)
        {
            if (BasedOn != null)
                BasedOn.ApplyTo(target);
            else if (BaseResourceKey != null)
            {
                var b = target.FindResource(BaseResourceKey) as Style;
                if (b != null)
                    b.ApplyTo(target);
            }
            foreach (var s in Setters)
                s.ApplyTo(target);
        }
    }

    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
        internal string DynamicKey;

        internal void ApplyTo(BindableObject target)
        {
            if (Property == null)
                return;
            if (DynamicKey != null)
            {
                var value = target.FindResource(DynamicKey);
                if (value != null)
                    target.SetValueFromStyle(Property, value);
                return;
            }
            var binding = Value as Binding;
            if (binding != null)
            {
                if (!target.LocallySet.Contains(Property))
                    target.SetBinding(Property, binding);
                return;
            }
            target.SetValueFromStyle(Property, Value);
        }
    }
}
