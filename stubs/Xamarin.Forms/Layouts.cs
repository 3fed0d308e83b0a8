// Stand-in for Xamarin.Forms' layouts (Layout, Layout<T>, StackLayout, Grid, RelativeLayout, AbsoluteLayout,
// ScrollView, ContentView, Frame): they keep their children and call LayoutChildren/OnMeasure/OnAdded... as XF does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface IViewContainer<T> where T : VisualElement
    {
        IList<T> Children { get; }
    }

    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create("Padding", typeof(Thickness), typeof(Layout), default(Thickness),
            propertyChanged: (b, o, n) => ((Layout)b).InvalidateLayout());
        public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create("IsClippedToBounds", typeof(bool), typeof(Layout), false);


        public event EventHandler LayoutChanged;

        public Thickness Padding { get { return (Thickness)GetValue(PaddingProperty); } set { SetValue(PaddingProperty, value); } }
        public bool IsClippedToBounds { get { return (bool)GetValue(IsClippedToBoundsProperty); } set { SetValue(IsClippedToBoundsProperty, value); } }

        // the single child of a ScrollView or ContentView, swapped
        internal void ReplaceChild(View old, View value)
        {
            if (old != null)
                RemoveLogicalChild(old);
            if (value != null)
                AddLogicalChild(value);
            InvalidateLayout();
        }

        public static void LayoutChildIntoBoundingRegion(VisualElement child, Rectangle region)
        {
            var view = child as View;
            if (view == null)
            {
                child.Arrange(region);
                return;
            }
            var h = view.HorizontalOptions;
            if (h.Alignment != LayoutAlignment.Fill)
            {
                var request = child.Measure(region.Width, region.Height, MeasureFlags.IncludeMargins);
                double diff = Math.Max(0, region.Width - request.Request.Width);
                region.X += (int)(diff * Factor(h.Alignment));
                region.Width -= diff;
            }
            var v = view.VerticalOptions;
            if (v.Alignment != LayoutAlignment.Fill)
            {
                var request = child.Measure(region.Width, region.Height, MeasureFlags.IncludeMargins);
                double diff = Math.Max(0, region.Height - request.Request.Height);
                region.Y += (int)(diff * Factor(v.Alignment));
                region.Height -= diff;
            }
            var m = view.Margin;
            region.X += m.Left;
            region.Y += m.Top;
            region.Width = Math.Max(0, region.Width - m.HorizontalThickness);
            region.Height = Math.Max(0, region.Height - m.VerticalThickness);
            child.Arrange(region);
        }

        static double Factor(LayoutAlignment a)
        {
            return a == LayoutAlignment.Center ? 0.5 : a == LayoutAlignment.End ? 1 : 0;
        }

        public void ForceLayout()
        {
            SizeAllocated(Width, Height);
        }

        protected virtual void InvalidateLayout()
        {
            InvalidateMeasureInternal();
            ForceLayout();
        }

        internal void InvalidateLayoutInternal()
        {
            InvalidateLayout();
        }

        protected abstract void LayoutChildren(double x, double y, double width, double height);

        protected virtual void OnChildMeasureInvalidated()
        {
        }

        internal override void ChildMeasureInvalidated()
        {
            InvalidateMeasureInternal();
            OnChildMeasureInvalidated();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            UpdateChildrenLayout();
        }

        protected void UpdateChildrenLayout()
        {
            if (!IsVisible || LogicalChildren.Count == 0)
            {
                LayoutDirty = false;
                return;
            }
            if (!LayoutChildrenWithin(Padding, LayoutChildren))
                return;
            var handler = LayoutChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        internal override void RedoLayout()
        {
            UpdateChildrenLayout();
        }

        internal override Size NativeSize(double widthConstraint, double heightConstraint)
        {
            double w = 0, h = 0;
            foreach (var c in LogicalChildren.OfType<VisualElement>().Where(c => c.IsVisible))
            {
                var r = c.Measure(widthConstraint, heightConstraint, MeasureFlags.IncludeMargins).Request;
                w = Math.Max(w, r.Width);
                h += r.Height;
            }
            return new Size(w + Padding.HorizontalThickness, h + Padding.VerticalThickness);
        }

        internal void ChildAddedOrRemoved()
        {
            InvalidateLayout();
        }
    }

    // The Children collection of Layout<T>: adding or removing calls the layout's OnChildAdded/OnChildRemoved.
    public class ElementCollection<T> : IList<T> where T : Element
    {
        readonly Element owner;
        readonly List<T> items = new List<T>();

        internal ElementCollection(Element owner) { this.owner = owner; }

        public T this[int index]
        {
            get { return items[index]; }
            set { RemoveAt(index); Insert(index, value); }
        }

        public int Count { get { return items.Count; } }
        public bool IsReadOnly { get { return false; } }

        public void Add(T item) { Insert(items.Count, item); }

        public void Insert(int index, T item)
        {
            items.Insert(index, item);
            owner.AddLogicalChild(item, index);
            var layout = owner as Layout;
            if (layout != null)
                layout.ChildAddedOrRemoved();
        }

        public bool Remove(T item)
        {
            if (!items.Remove(item))
                return false;
            owner.RemoveLogicalChild(item);
            var layout = owner as Layout;
            if (layout != null)
                layout.ChildAddedOrRemoved();
            return true;
        }

        public void RemoveAt(int index) { Remove(items[index]); }
        public void Clear() { foreach (var i in items.ToList()) Remove(i); }
        public bool Contains(T item) { return items.Contains(item); }
        public void CopyTo(T[] array, int arrayIndex) { items.CopyTo(array, arrayIndex); }
        public int IndexOf(T item) { return items.IndexOf(item); }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    [ContentProperty("Children")]
    public abstract class Layout<T> : Layout, IViewContainer<T> where T : View
    {
        readonly ElementCollection<T> children;

        protected Layout() { children = CreateChildren(); }

        internal virtual ElementCollection<T> CreateChildren() { return new ElementCollection<T>(this); }

        public IList<T> Children { get { return children; } }

        internal ElementCollection<T> InternalChildren { get { return children; } }

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            if (child is T)
                OnAdded((T)child);
        }

        protected override void OnChildRemoved(Element child)
        {
            base.OnChildRemoved(child);
            if (child is T)
                OnRemoved((T)child);
        }

        protected virtual void OnAdded(T view) { }
        protected virtual void OnRemoved(T view) { }
    }

    public class StackLayout : Layout<View>
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create("Orientation", typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical,
            propertyChanged: (b, o, n) => ((StackLayout)b).InvalidateLayout());
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create("Spacing", typeof(double), typeof(StackLayout), 6d,
            propertyChanged: (b, o, n) => ((StackLayout)b).InvalidateLayout());

        public StackOrientation Orientation { get { return (StackOrientation)GetValue(OrientationProperty); } set { SetValue(OrientationProperty, value); } }
        public double Spacing { get { return (double)GetValue(SpacingProperty); } set { SetValue(SpacingProperty, value); } }

        bool Vertical { get { return Orientation == StackOrientation.Vertical; } }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double along = 0, across = 0;
            int n = 0;
            foreach (var c in Children.Where(c => c.IsVisible))
            {
                var r = Vertical ? c.Measure(widthConstraint - Padding.HorizontalThickness, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request
                    : c.Measure(double.PositiveInfinity, heightConstraint - Padding.VerticalThickness, MeasureFlags.IncludeMargins).Request;
                along += Vertical ? r.Height : r.Width;
                across = Math.Max(across, Vertical ? r.Width : r.Height);
                n++;
            }
            along += Math.Max(0, n - 1) * Spacing;
            var size = Vertical ? new Size(across + Padding.HorizontalThickness, along + Padding.VerticalThickness)
                : new Size(along + Padding.HorizontalThickness, across + Padding.VerticalThickness);
            return new SizeRequest(size);
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            var visible = Children.Where(c => c.IsVisible).ToList();
            var sizes = visible.Select(c => Vertical ? c.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height
                : c.Measure(double.PositiveInfinity, height, MeasureFlags.IncludeMargins).Request.Width).ToList();
            double total = sizes.Sum() + Math.Max(0, visible.Count - 1) * Spacing;
            double extra = (Vertical ? height : width) - total;
            int expanders = visible.Count(c => Vertical ? c.VerticalOptions.Expands : c.HorizontalOptions.Expands);
            double pos = Vertical ? y : x;
            for (int i = 0; i < visible.Count; i++)
            {
                var c = visible[i];
                double size = sizes[i];
                if (extra > 0 && expanders > 0 && (Vertical ? c.VerticalOptions.Expands : c.HorizontalOptions.Expands))
                    size += extra / expanders;
                LayoutChildIntoBoundingRegion(c, Vertical ? new Rectangle(x, pos, width, size) : new Rectangle(pos, y, size, height));
                pos += size + Spacing;
            }
        }
    }

    public sealed class RowDefinition : BindableObject
    {
        public static readonly BindableProperty HeightProperty = BindableProperty.Create("Height", typeof(GridLength), typeof(RowDefinition), GridLength.Star);
        public GridLength Height { get { return (GridLength)GetValue(HeightProperty); } set { SetValue(HeightProperty, value); } }
    }

    public sealed class ColumnDefinition : BindableObject
    {
        public static readonly BindableProperty WidthProperty = BindableProperty.Create("Width", typeof(GridLength), typeof(ColumnDefinition), GridLength.Star);
        public GridLength Width { get { return (GridLength)GetValue(WidthProperty); } set { SetValue(WidthProperty, value); } }
    }

    public sealed class RowDefinitionCollection : List<RowDefinition> { }
    public sealed class ColumnDefinitionCollection : List<ColumnDefinition> { }

    public interface IGridList<T> : IList<T> where T : View
    {
        void Add(View view, int left, int top);
        void Add(View view, int left, int right, int top, int bottom);
    }

    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);
        /// <summary>
        /// RowSpacing and ColumnSpacing have no propertyChanged callback here, so changing either
        /// one starts no new layout until something else invalidates the grid. In Xamarin.Forms,
        /// changing them invalidates the grid's layout.
        /// </summary>
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create("RowSpacing", typeof(double), typeof(Grid), 6d);
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create("ColumnSpacing", typeof(double), typeof(Grid), 6d);
        public static readonly BindableProperty RowDefinitionsProperty = BindableProperty.Create("RowDefinitions", typeof(RowDefinitionCollection), typeof(Grid), null,
            defaultValueCreator: b => new RowDefinitionCollection());
        public static readonly BindableProperty ColumnDefinitionsProperty = BindableProperty.Create("ColumnDefinitions", typeof(ColumnDefinitionCollection), typeof(Grid), null,
            defaultValueCreator: b => new ColumnDefinitionCollection());

        sealed class GridList : ElementCollection<View>, IGridList<View>
        {
            public GridList(Grid owner) : base(owner) { }
            public void Add(View view, int left, int top) { Add(view, left, left + 1, top, top + 1); }
            public void Add(View view, int left, int right, int top, int bottom)
            {
                SetColumn(view, left);
                SetRow(view, top);
                SetColumnSpan(view, Math.Max(1, right - left));
                SetRowSpan(view, Math.Max(1, bottom - top));
                Add(view);
            }
        }

        internal override ElementCollection<View> CreateChildren() { return new GridList(this); }

        public new IGridList<View> Children { get { return (IGridList<View>)InternalChildren; } }
        public RowDefinitionCollection RowDefinitions { get { return (RowDefinitionCollection)GetValue(RowDefinitionsProperty); } set { SetValue(RowDefinitionsProperty, value); } }
        public ColumnDefinitionCollection ColumnDefinitions { get { return (ColumnDefinitionCollection)GetValue(ColumnDefinitionsProperty); } set { SetValue(ColumnDefinitionsProperty, value); } }
        public double RowSpacing { get { return (double)GetValue(RowSpacingProperty); } set { SetValue(RowSpacingProperty, value); } }
        public double ColumnSpacing { get { return (double)GetValue(ColumnSpacingProperty); } set { SetValue(ColumnSpacingProperty, value); } }

        public static int GetRow(BindableObject b) { return (int)b.GetValue(RowProperty); }
        public static int GetColumn(BindableObject b) { return (int)b.GetValue(ColumnProperty); }
        public static int GetRowSpan(BindableObject b) { return (int)b.GetValue(RowSpanProperty); }
        public static int GetColumnSpan(BindableObject b) { return (int)b.GetValue(ColumnSpanProperty); }
        public static void SetRow(BindableObject b, int value) { b.SetValue(RowProperty, value); }
        public static void SetColumn(BindableObject b, int value) { b.SetValue(ColumnProperty, value); }
        public static void SetRowSpan(BindableObject b, int value) { b.SetValue(RowSpanProperty, value); }
        public static void SetColumnSpan(BindableObject b, int value) { b.SetValue(ColumnSpanProperty, value); }

        // Sizes of the columns (or rows) for the available length; stars share what is left (or size as Auto when unbounded).
        double[] Solve(bool columns, double available, double[] colWidths)
        {
            var defs = columns ? ColumnDefinitions.Select(c => c.Width).ToList() : RowDefinitions.Select(r => r.Height).ToList();
            var visible = Children.Where(c => c.IsVisible).ToList();
            int n = Math.Max(defs.Count, visible.Select(c => columns ? GetColumn(c) + GetColumnSpan(c) : GetRow(c) + GetRowSpan(c)).DefaultIfEmpty(1).Max());
            while (defs.Count < n)
                defs.Add(GridLength.Star);
            double spacing = columns ? ColumnSpacing : RowSpacing;
            bool unbounded = double.IsInfinity(available) || double.IsNaN(available);
            var sizes = new double[n];
            for (int i = 0; i < n; i++)
            {
                if (defs[i].IsAbsolute)
                    sizes[i] = defs[i].Value;
                else if (defs[i].IsAuto || unbounded)
                {
                    foreach (var c in visible.Where(c => (columns ? GetColumn(c) : GetRow(c)) == i && (columns ? GetColumnSpan(c) : GetRowSpan(c)) == 1))
                    {
                        double cw = colWidths != null && GetColumn(c) < colWidths.Length ? colWidths[GetColumn(c)] : double.PositiveInfinity;
                        var r = c.Measure(columns ? (unbounded ? double.PositiveInfinity : available) : cw, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
                        sizes[i] = Math.Max(sizes[i], columns ? r.Width : r.Height);
                    }
                }
            }
            if (!unbounded)
            {
                double stars = Enumerable.Range(0, n).Where(i => defs[i].IsStar).Sum(i => defs[i].Value);
                double left = available - sizes.Sum() - spacing * (n - 1);
                for (int i = 0; i < n; i++)
                    if (defs[i].IsStar)
                        sizes[i] = stars > 0 ? Math.Max(0, left * defs[i].Value / stars) : 0;
            }
            return sizes;
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var cols = Solve(true, double.IsInfinity(widthConstraint) ? widthConstraint : widthConstraint - Padding.HorizontalThickness, null);
            var rows = Solve(false, double.PositiveInfinity, cols);
            double w = cols.Sum() + ColumnSpacing * (cols.Length - 1) + Padding.HorizontalThickness;
            double h = rows.Sum() + RowSpacing * (rows.Length - 1) + Padding.VerticalThickness;
            return new SizeRequest(new Size(w, h));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            var cols = Solve(true, width, null);
            var rows = Solve(false, height, cols);
            foreach (var c in Children.Where(c => c.IsVisible))
            {
                int col = Math.Min(GetColumn(c), cols.Length - 1), row = Math.Min(GetRow(c), rows.Length - 1);
                int cs = Math.Min(GetColumnSpan(c), cols.Length - col), rs = Math.Min(GetRowSpan(c), rows.Length - row);
                double cx = x + cols.Take(col).Sum() + ColumnSpacing * col;
                double cy = y + rows.Take(row).Sum() + RowSpacing * row;
                double cw = cols.Skip(col).Take(cs).Sum() + ColumnSpacing * (cs - 1);
                double ch = rows.Skip(row).Take(rs).Sum() + RowSpacing * (rs - 1);
                LayoutChildIntoBoundingRegion(c, new Rectangle(cx, cy, cw, ch));
            }
        }
    }

    public sealed class Constraint
    {
        Func<RelativeLayout, double> measure;

        public static Constraint Constant(double size) { return new Constraint { measure = p => size }; }
        public static Constraint RelativeToParent(Func<RelativeLayout, double> measure) { return new Constraint { measure = measure }; }
        public static Constraint RelativeToView(View view, Func<RelativeLayout, View, double> measure) { return new Constraint { measure = p => measure(p, view), RelativeTo = view }; }

        internal View RelativeTo { get; private set; }
        internal double Compute(RelativeLayout parent) { return measure(parent); }
    }

    public interface IRelativeList<T> : IList<T> where T : View
    {
        void Add(T view, Constraint xConstraint = null, Constraint yConstraint = null, Constraint widthConstraint = null, Constraint heightConstraint = null);
    }

    public class RelativeLayout : Layout<View>
    {
        readonly Dictionary<View, Constraint[]> constraints = new Dictionary<View, Constraint[]>();

        sealed class RelativeList : ElementCollection<View>, IRelativeList<View>
        {
            readonly RelativeLayout layout;
            public RelativeList(RelativeLayout owner) : base(owner) { layout = owner; }
            public void Add(View view, Constraint xConstraint = null, Constraint yConstraint = null, Constraint widthConstraint = null, Constraint heightConstraint = null)
            {
                layout.constraints[view] = new[] { xConstraint, yConstraint, widthConstraint, heightConstraint };
                base.Add(view);
            }
        }

        internal override ElementCollection<View> CreateChildren() { return new RelativeList(this); }

        public new IRelativeList<View> Children { get { return (IRelativeList<View>)InternalChildren; } }

        // as Xamarin.Forms does: a child placed relative to a sibling is solved after that sibling
        IEnumerable<View> ChildrenInSolveOrder()
        {
            var left = Children.Where(v => v.IsVisible).ToList();
            var solved = new List<View>();
            while (left.Count > 0)
            {
                // When every remaining child depends on another remaining child, this stub falls
                // back to the first one and solves it anyway with whatever its sibling has not yet
                // produced. Xamarin.Forms instead throws UnsolvableConstraintsException for such a
                // cycle.
                var next = left.FirstOrDefault(v => !constraints.ContainsKey(v) || constraints[v].All(c => c == null || c.RelativeTo == null || !left.Contains(c.RelativeTo) || c.RelativeTo == v)) ?? left[0];
                left.Remove(next);
                solved.Add(next);
            }
            return solved;
        }

        Rectangle ChildBounds(View child, double width, double height)
        {
            Constraint[] c;
            constraints.TryGetValue(child, out c);
            c = c ?? new Constraint[4];
            double x = c[0] != null ? c[0].Compute(this) : 0;
            double y = c[1] != null ? c[1].Compute(this) : 0;
            SizeRequest? r = null;
            if (c[2] == null || c[3] == null)
                r = child.Measure(width, height, MeasureFlags.IncludeMargins);
            double w = c[2] != null ? c[2].Compute(this) : r.Value.Request.Width;
            double h = c[3] != null ? c[3].Compute(this) : r.Value.Request.Height;
            return new Rectangle(x, y, Math.Max(0, w), Math.Max(0, h));
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double w = 0, h = 0;
            foreach (var child in ChildrenInSolveOrder())
            {
                var b = ChildBounds(child, widthConstraint, heightConstraint);
                w = Math.Max(w, b.Right);
                h = Math.Max(h, b.Bottom);
            }
            return new SizeRequest(new Size(w, h));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (var child in ChildrenInSolveOrder())
            {
                var b = ChildBounds(child, width, height);
                child.Arrange(new Rectangle(x + b.X, y + b.Y, b.Width, b.Height));
            }
        }
    }

    public interface IAbsoluteList<T> : IList<T> where T : View
    {
        void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None);
        void Add(View view, Point position);
    }

    public class AbsoluteLayout : Layout<View>
    {
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout), new Rectangle(0, 0, -1, -1));
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout), AbsoluteLayoutFlags.None);

        sealed class AbsoluteList : ElementCollection<View>, IAbsoluteList<View>
        {
            public AbsoluteList(AbsoluteLayout owner) : base(owner) { }
            public void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None)
            {
                SetLayoutBounds(view, bounds);
                SetLayoutFlags(view, flags);
                Add(view);
            }
            public void Add(View view, Point position) { Add(view, new Rectangle(position.X, position.Y, -1, -1)); }
        }

        internal override ElementCollection<View> CreateChildren() { return new AbsoluteList(this); }

        public new IAbsoluteList<View> Children { get { return (IAbsoluteList<View>)InternalChildren; } }

        public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) { bindable.SetValue(LayoutBoundsProperty, bounds); }
        public static Rectangle GetLayoutBounds(BindableObject bindable) { return (Rectangle)bindable.GetValue(LayoutBoundsProperty); }
        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) { bindable.SetValue(LayoutFlagsProperty, flags); }
        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) { return (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty); }

        /// <summary>
        /// AbsoluteLayout defines no OnMeasure of its own in this stub, unlike Xamarin.Forms, which
        /// measures it from its children's layout bounds. Here each child is measured without
        /// IncludeMargins and placed with Arrange directly, so its Margin and alignment options are
        /// not applied. Xamarin.Forms places children through LayoutChildIntoBoundingRegion, which
        /// does apply them.
        /// </summary>
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (var child in Children.Where(v => v.IsVisible))
            {
                var b = GetLayoutBounds(child);
                var f = GetLayoutFlags(child);
                var r = child.Measure(width, height).Request;
                double w = b.Width < 0 ? r.Width : (f & AbsoluteLayoutFlags.WidthProportional) != 0 ? b.Width * width : b.Width;
                double h = b.Height < 0 ? r.Height : (f & AbsoluteLayoutFlags.HeightProportional) != 0 ? b.Height * height : b.Height;
                double cx = (f & AbsoluteLayoutFlags.XProportional) != 0 ? b.X * (width - w) : b.X;
                double cy = (f & AbsoluteLayoutFlags.YProportional) != 0 ? b.Y * (height - h) : b.Y;
                child.Arrange(new Rectangle(x + cx, y + cy, w, h));
            }
        }
    }

    public class ScrolledEventArgs : EventArgs
    {
        public ScrolledEventArgs(double x, double y) { ScrollX = x; ScrollY = y; }
        public double ScrollX { get; private set; }
        public double ScrollY { get; private set; }
    }

    [ContentProperty("Content")]
    public class ScrollView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create("Content", typeof(View), typeof(ScrollView), null,
            propertyChanged: (b, o, n) => ((ScrollView)b).ReplaceChild((View)o, (View)n));
        /// <summary>
        /// Orientation is stored but not read anywhere in this stub. OnMeasure and LayoutChildren
        /// always bound the width and leave the height unbounded, so content only ever scrolls
        /// vertically. Xamarin.Forms honors Horizontal and Both orientations.
        /// </summary>
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create("Orientation", typeof(ScrollOrientation), typeof(ScrollView), ScrollOrientation.Vertical);

        public View Content { get { return (View)GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
        public ScrollOrientation Orientation { get { return (ScrollOrientation)GetValue(OrientationProperty); } set { SetValue(OrientationProperty, value); } }
        public double ScrollX { get; private set; }
        public double ScrollY { get; private set; }
        public Size ContentSize { get; private set; }

        public event EventHandler<ScrolledEventArgs> Scrolled;

        /// <summary>
        /// The animated argument is ignored, and the position is not limited to ContentSize.
        /// ScrollX and ScrollY change at once, Scrolled fires synchronously before the call
        /// returns, and the task is already complete. In Xamarin.Forms the platform renderer
        /// performs the scroll and reports the position back, and the task finishes when that
        /// scroll is done.
        /// </summary>
        public Task ScrollToAsync(double x, double y, bool animated)
        {
            ScrollX = x;
            ScrollY = y;
            var handler = Scrolled;
            if (handler != null)
                handler(this, new ScrolledEventArgs(x, y));
            return Task.FromResult(true);
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            if (Content == null)
                return new SizeRequest(new Size(40, 40));
            var r = Content.Measure(widthConstraint - Padding.HorizontalThickness, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
            var size = new Size(r.Width + Padding.HorizontalThickness, r.Height + Padding.VerticalThickness);
            return new SizeRequest(size, new Size(40, 40));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            if (Content == null)
                return;
            var r = Content.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
            ContentSize = new Size(width, Math.Max(height, r.Height));
            LayoutChildIntoBoundingRegion(Content, new Rectangle(x, y, width, ContentSize.Height));
        }
    }

    [ContentProperty("Content")]
    public class ContentView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create("Content", typeof(View), typeof(ContentView), null,
            propertyChanged: (b, o, n) => ((ContentView)b).ReplaceChild((View)o, (View)n));

        public View Content { get { return (View)GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            if (Content == null)
                return new SizeRequest(new Size(Padding.HorizontalThickness, Padding.VerticalThickness));
            var r = Content.Measure(widthConstraint - Padding.HorizontalThickness, heightConstraint - Padding.VerticalThickness, MeasureFlags.IncludeMargins).Request;
            return new SizeRequest(new Size(r.Width + Padding.HorizontalThickness, r.Height + Padding.VerticalThickness));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            if (Content != null)
                LayoutChildIntoBoundingRegion(Content, new Rectangle(x, y, width, height));
        }
    }

    public class Frame : ContentView
    {
        public static readonly BindableProperty OutlineColorProperty = BindableProperty.Create("OutlineColor", typeof(Color), typeof(Frame), Color.Default);
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create("HasShadow", typeof(bool), typeof(Frame), true);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create("CornerRadius", typeof(float), typeof(Frame), -1f);

        public Frame() { Padding = new Thickness(20); }

        public Color OutlineColor { get { return (Color)GetValue(OutlineColorProperty); } set { SetValue(OutlineColorProperty, value); } }
        public bool HasShadow { get { return (bool)GetValue(HasShadowProperty); } set { SetValue(HasShadowProperty, value); } }
        public float CornerRadius { get { return (float)GetValue(CornerRadiusProperty); } set { SetValue(CornerRadiusProperty, value); } }
    }

    // The queued re-layout pass (Xamarin.Forms resolves invalidated layouts on the main thread in the same way).
    static class LayoutScheduler
    {
        static bool pending, inPass;
        static int chain;

        public static void Schedule()
        {
            if (pending || TextScreen.ShownRoot == null)
                return;
            if (inPass)
            {
                if (++chain > 5)
                    return;
            }
            else
                chain = 0;
            pending = true;
            Device.BeginInvokeOnMainThread(Pass);
        }

        static void Pass()
        {
            pending = false;
            inPass = true;
            try
            {
                TextScreen.LayoutShown();
            }
            finally
            {
                inPass = false;
            }
        }

        public static void Relayout(Element e)
        {
            var ve = e as VisualElement;
            if (ve != null && ve.LayoutDirty && ve.Width > 0)
                ve.RedoLayout();
            foreach (var c in e.LogicalChildren.ToList())
            {
                var cv = c as VisualElement;
                if (cv == null || cv.IsVisible)
                    Relayout(c);
            }
        }
    }
}
