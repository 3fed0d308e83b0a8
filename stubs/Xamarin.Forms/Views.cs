// Stand-in for Xamarin.Forms' views (Label, Button, Entry, Picker, DatePicker, Switch, Image, ListView, WebView...)
// and their event args; the text screen reads and drives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace Xamarin.Forms
{
    /// <summary>
    /// Imitates the Xamarin.Forms views, cells, image and web sources and their event args, with
    /// each view keeping its state in bindable properties. P.Create wraps BindableProperty.Create
    /// so that properties flagged to remeasure invalidate the view's measure before any given
    /// change callback runs. Change callbacks raise the views' events, so Entry, Editor, Picker,
    /// Switch and DatePicker report changes however a value was set, while Button.SendClicked,
    /// Entry.SendCompleted and ListView.NotifyRowTapped let a caller act as the user. Views give a
    /// rough NativeSize from their text or fixed numbers. ListView rebuilds all its cells, header
    /// and footer whenever its items, templates, header or footer change, then stacks the rows top
    /// to bottom.
    /// </summary>
    static class P
    {
        public static BindableProperty Create<TOwner>(string name, Type type, object defaultValue, bool remeasure = false, BindingPropertyChangedDelegate changed = null, BindingMode mode = BindingMode.OneWay)
        {
            BindingPropertyChangedDelegate cb = changed;
            if (remeasure)
                cb = (b, o, n) => { ((VisualElement)b).InvalidateMeasureInternal(); if (changed != null) changed(b, o, n); };
            return BindableProperty.Create(name, type, typeof(TOwner), defaultValue, mode, null, cb);
        }
    }

    [ContentProperty("Text")]
    public class Label : View
    {
        public static readonly BindableProperty TextProperty = P.Create<Label>("Text", typeof(string), null, true);
        public static readonly BindableProperty TextColorProperty = P.Create<Label>("TextColor", typeof(Color), Color.Default);
        public static readonly BindableProperty FontSizeProperty = P.Create<Label>("FontSize", typeof(double), 14d, true);
        public static readonly BindableProperty FontAttributesProperty = P.Create<Label>("FontAttributes", typeof(FontAttributes), FontAttributes.None, true);
        public static readonly BindableProperty FontFamilyProperty = P.Create<Label>("FontFamily", typeof(string), null);
        public static readonly BindableProperty LineBreakModeProperty = P.Create<Label>("LineBreakMode", typeof(LineBreakMode), LineBreakMode.WordWrap);
        public static readonly BindableProperty HorizontalTextAlignmentProperty = P.Create<Label>("HorizontalTextAlignment", typeof(TextAlignment), TextAlignment.Start);
        public static readonly BindableProperty VerticalTextAlignmentProperty = P.Create<Label>("VerticalTextAlignment", typeof(TextAlignment), TextAlignment.Start);

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public Color TextColor { get { return (Color)GetValue(TextColorProperty); } set { SetValue(TextColorProperty, value); } }
        public double FontSize { get { return (double)GetValue(FontSizeProperty); } set { SetValue(FontSizeProperty, value); } }
        public FontAttributes FontAttributes { get { return (FontAttributes)GetValue(FontAttributesProperty); } set { SetValue(FontAttributesProperty, value); } }
        public string FontFamily { get { return (string)GetValue(FontFamilyProperty); } set { SetValue(FontFamilyProperty, value); } }
        public LineBreakMode LineBreakMode { get { return (LineBreakMode)GetValue(LineBreakModeProperty); } set { SetValue(LineBreakModeProperty, value); } }
        public TextAlignment HorizontalTextAlignment { get { return (TextAlignment)GetValue(HorizontalTextAlignmentProperty); } set { SetValue(HorizontalTextAlignmentProperty, value); } }
        public TextAlignment VerticalTextAlignment { get { return (TextAlignment)GetValue(VerticalTextAlignmentProperty); } set { SetValue(VerticalTextAlignmentProperty, value); } }
        public TextAlignment XAlign { get { return HorizontalTextAlignment; } set { HorizontalTextAlignment = value; } }
        public TextAlignment YAlign { get { return VerticalTextAlignment; } set { VerticalTextAlignment = value; } }

        public Font Font
        {
            get { return Font.SystemFontOfSize(FontSize, FontAttributes); }
            set { FontSize = value.FontSize; FontAttributes = value.FontAttributes; if (value.FontFamily != null) FontFamily = value.FontFamily; }
        }

        internal override Size NativeSize(double widthConstraint, double heightConstraint)
        {
            return TextSize(Text, FontSize, LineBreakMode == LineBreakMode.WordWrap || LineBreakMode == LineBreakMode.CharacterWrap ? widthConstraint : double.PositiveInfinity);
        }
    }

    public class Button : View
    {
        public static readonly BindableProperty TextProperty = P.Create<Button>("Text", typeof(string), null, true);
        public static readonly BindableProperty TextColorProperty = P.Create<Button>("TextColor", typeof(Color), Color.Default);
        public static readonly BindableProperty FontSizeProperty = P.Create<Button>("FontSize", typeof(double), 14d, true);
        public static readonly BindableProperty FontAttributesProperty = P.Create<Button>("FontAttributes", typeof(FontAttributes), FontAttributes.None);
        public static readonly BindableProperty FontFamilyProperty = P.Create<Button>("FontFamily", typeof(string), null);
        public static readonly BindableProperty BorderColorProperty = P.Create<Button>("BorderColor", typeof(Color), Color.Default);
        public static readonly BindableProperty BorderWidthProperty = P.Create<Button>("BorderWidth", typeof(double), 0d);
        public static readonly BindableProperty BorderRadiusProperty = P.Create<Button>("BorderRadius", typeof(int), 5);
        public static readonly BindableProperty ImageProperty = P.Create<Button>("Image", typeof(FileImageSource), null);
        public static readonly BindableProperty CommandProperty = P.Create<Button>("Command", typeof(ICommand), null);
        public static readonly BindableProperty CommandParameterProperty = P.Create<Button>("CommandParameter", typeof(object), null);

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public Color TextColor { get { return (Color)GetValue(TextColorProperty); } set { SetValue(TextColorProperty, value); } }
        public double FontSize { get { return (double)GetValue(FontSizeProperty); } set { SetValue(FontSizeProperty, value); } }
        public FontAttributes FontAttributes { get { return (FontAttributes)GetValue(FontAttributesProperty); } set { SetValue(FontAttributesProperty, value); } }
        public string FontFamily { get { return (string)GetValue(FontFamilyProperty); } set { SetValue(FontFamilyProperty, value); } }
        public Color BorderColor { get { return (Color)GetValue(BorderColorProperty); } set { SetValue(BorderColorProperty, value); } }
        public double BorderWidth { get { return (double)GetValue(BorderWidthProperty); } set { SetValue(BorderWidthProperty, value); } }
        public int BorderRadius { get { return (int)GetValue(BorderRadiusProperty); } set { SetValue(BorderRadiusProperty, value); } }
        public FileImageSource Image { get { return (FileImageSource)GetValue(ImageProperty); } set { SetValue(ImageProperty, value); } }
        public ICommand Command { get { return (ICommand)GetValue(CommandProperty); } set { SetValue(CommandProperty, value); } }
        public object CommandParameter { get { return GetValue(CommandParameterProperty); } set { SetValue(CommandParameterProperty, value); } }

        public Font Font
        {
            get { return Font.SystemFontOfSize(FontSize, FontAttributes); }
            set { FontSize = value.FontSize; FontAttributes = value.FontAttributes; if (value.FontFamily != null) FontFamily = value.FontFamily; }
        }

        public event EventHandler Clicked;

        public void SendClicked()
        {
            if (!IsEnabled)
                return;
            var cmd = Command;
            if (cmd != null && cmd.CanExecute(CommandParameter))
                cmd.Execute(CommandParameter);
            var handler = Clicked;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        internal override Size NativeSize(double widthConstraint, double heightConstraint)
        {
            var s = TextSize(Text, FontSize, double.PositiveInfinity);
            return new Size(s.Width + 32, Math.Max(44, s.Height + 16));
        }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
        public string OldTextValue { get; private set; }
        public string NewTextValue { get; private set; }
    }

    public class InputView : View
    {
        public static readonly BindableProperty KeyboardProperty = P.Create<InputView>("Keyboard", typeof(Keyboard), null);
        public Keyboard Keyboard { get { return (Keyboard)GetValue(KeyboardProperty) ?? Keyboard.Default; } set { SetValue(KeyboardProperty, value); } }
    }

    public class Entry : InputView
    {
        public static readonly BindableProperty TextProperty = P.Create<Entry>("Text", typeof(string), null, false,
            (b, o, n) => ((Entry)b).OnTextChanged((string)o, (string)n), BindingMode.TwoWay);
        public static readonly BindableProperty TextColorProperty = P.Create<Entry>("TextColor", typeof(Color), Color.Default);
        public static readonly BindableProperty PlaceholderProperty = P.Create<Entry>("Placeholder", typeof(string), null);
        public static readonly BindableProperty PlaceholderColorProperty = P.Create<Entry>("PlaceholderColor", typeof(Color), Color.Default);
        public static readonly BindableProperty IsPasswordProperty = P.Create<Entry>("IsPassword", typeof(bool), false);
        public static readonly BindableProperty FontSizeProperty = P.Create<Entry>("FontSize", typeof(double), 14d);
        public static readonly BindableProperty HorizontalTextAlignmentProperty = P.Create<Entry>("HorizontalTextAlignment", typeof(TextAlignment), TextAlignment.Start);

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public Color TextColor { get { return (Color)GetValue(TextColorProperty); } set { SetValue(TextColorProperty, value); } }
        public string Placeholder { get { return (string)GetValue(PlaceholderProperty); } set { SetValue(PlaceholderProperty, value); } }
        public Color PlaceholderColor { get { return (Color)GetValue(PlaceholderColorProperty); } set { SetValue(PlaceholderColorProperty, value); } }
        public bool IsPassword { get { return (bool)GetValue(IsPasswordProperty); } set { SetValue(IsPasswordProperty, value); } }
        public double FontSize { get { return (double)GetValue(FontSizeProperty); } set { SetValue(FontSizeProperty, value); } }
        public TextAlignment HorizontalTextAlignment { get { return (TextAlignment)GetValue(HorizontalTextAlignmentProperty); } set { SetValue(HorizontalTextAlignmentProperty, value); } }

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler Completed;

        void OnTextChanged(string oldValue, string newValue)
        {
            var handler = TextChanged;
            if (handler != null)
                handler(this, new TextChangedEventArgs(oldValue, newValue));
        }

        public void SendCompleted()
        {
            var handler = Completed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        internal override Size NativeSize(double widthConstraint, double heightConstraint)
        {
            return new Size(Math.Max(100, TextSize(Text ?? Placeholder, FontSize, double.PositiveInfinity).Width + 16), 44);
        }
    }

    public class Editor : InputView
    {
        public static readonly BindableProperty TextProperty = P.Create<Editor>("Text", typeof(string), null, false,
            (b, o, n) => { var e = (Editor)b; if (e.TextChanged != null) e.TextChanged(e, new TextChangedEventArgs((string)o, (string)n)); }, BindingMode.TwoWay);
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public event EventHandler<TextChangedEventArgs> TextChanged;
    }

    public class Picker : View
    {
        public static readonly BindableProperty SelectedIndexProperty = P.Create<Picker>("SelectedIndex", typeof(int), -1, false,
            (b, o, n) => ((Picker)b).RaiseSelectedIndexChanged(), BindingMode.TwoWay);
        public static readonly BindableProperty TitleProperty = P.Create<Picker>("Title", typeof(string), null);
        public static readonly BindableProperty TextColorProperty = P.Create<Picker>("TextColor", typeof(Color), Color.Default);

        readonly ObservableCollection<string> items = new ObservableCollection<string>();

        public IList<string> Items { get { return items; } }
        public int SelectedIndex { get { return (int)GetValue(SelectedIndexProperty); } set { SetValue(SelectedIndexProperty, value); } }
        public string Title { get { return (string)GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }
        public Color TextColor { get { return (Color)GetValue(TextColorProperty); } set { SetValue(TextColorProperty, value); } }

        public event EventHandler SelectedIndexChanged;

        void RaiseSelectedIndexChanged()
        {
            var handler = SelectedIndexChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        internal override Size NativeSize(double widthConstraint, double heightConstraint)
        {
            return new Size(Math.Max(100, TextSize(items.OrderByDescending(i => (i ?? "").Length).FirstOrDefault(), 14, double.PositiveInfinity).Width + 32), 44);
        }
    }

    public class DateChangedEventArgs : EventArgs
    {
        public DateChangedEventArgs(DateTime oldDate, DateTime newDate) { OldDate = oldDate; NewDate = newDate; }
        public DateTime OldDate { get; private set; }
        public DateTime NewDate { get; private set; }
    }

    public class DatePicker : View
    {
        // as in Xamarin.Forms: the date is a day (no time) between MinimumDate and MaximumDate
        public static readonly BindableProperty DateProperty = BindableProperty.Create("Date", typeof(DateTime), typeof(DatePicker), DateTime.Today, BindingMode.TwoWay, null,
            (b, o, n) => { var d = (DatePicker)b; if (d.DateSelected != null) d.DateSelected(d, new DateChangedEventArgs((DateTime)o, (DateTime)n)); }, null,
            (b, v) => { var d = (DatePicker)b; var day = ((DateTime)v).Date; return day > d.MaximumDate ? d.MaximumDate : day < d.MinimumDate ? d.MinimumDate : day; });
        /// <summary>
        /// Unlike Xamarin.Forms, which rejects a MinimumDate later than MaximumDate (and a
        /// MaximumDate earlier than MinimumDate) with an ArgumentException, this stub accepts any
        /// pair and only moves Date into the new bound.
        /// </summary>
        public static readonly BindableProperty MinimumDateProperty = BindableProperty.Create("MinimumDate", typeof(DateTime), typeof(DatePicker), new DateTime(1900, 1, 1), BindingMode.OneWay, null, null, null,
            (b, v) => { var d = (DatePicker)b; var day = ((DateTime)v).Date; if (d.Date < day) d.Date = day; return day; });
        public static readonly BindableProperty MaximumDateProperty = BindableProperty.Create("MaximumDate", typeof(DateTime), typeof(DatePicker), new DateTime(2100, 12, 31), BindingMode.OneWay, null, null, null,
            (b, v) => { var d = (DatePicker)b; var day = ((DateTime)v).Date; if (d.Date > day) d.Date = day; return day; });
        public static readonly BindableProperty FormatProperty = P.Create<DatePicker>("Format", typeof(string), "d");
        public static readonly BindableProperty TextColorProperty = P.Create<DatePicker>("TextColor", typeof(Color), Color.Default);

        public DateTime Date { get { return (DateTime)GetValue(DateProperty); } set { SetValue(DateProperty, value); } }
        public DateTime MinimumDate { get { return (DateTime)GetValue(MinimumDateProperty); } set { SetValue(MinimumDateProperty, value); } }
        public DateTime MaximumDate { get { return (DateTime)GetValue(MaximumDateProperty); } set { SetValue(MaximumDateProperty, value); } }
        public string Format { get { return (string)GetValue(FormatProperty); } set { SetValue(FormatProperty, value); } }
        public Color TextColor { get { return (Color)GetValue(TextColorProperty); } set { SetValue(TextColorProperty, value); } }

        public event EventHandler<DateChangedEventArgs> DateSelected;

        internal override Size NativeSize(double widthConstraint, double heightConstraint) { return new Size(120, 44); }
    }

    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value) { Value = value; }
        public bool Value { get; private set; }
    }

    public class Switch : View
    {
        public static readonly BindableProperty IsToggledProperty = P.Create<Switch>("IsToggled", typeof(bool), false, false,
            (b, o, n) => { var s = (Switch)b; if (s.Toggled != null) s.Toggled(s, new ToggledEventArgs((bool)n)); }, BindingMode.TwoWay);

        public bool IsToggled { get { return (bool)GetValue(IsToggledProperty); } set { SetValue(IsToggledProperty, value); } }

        public event EventHandler<ToggledEventArgs> Toggled;

        internal override Size NativeSize(double widthConstraint, double heightConstraint) { return new Size(60, 40); }
    }

    public class BoxView : View
    {
        public static readonly BindableProperty ColorProperty = P.Create<BoxView>("Color", typeof(Color), Color.Default);
        public Color Color { get { return (Color)GetValue(ColorProperty); } set { SetValue(ColorProperty, value); } }
    }

    public class ActivityIndicator : View
    {
        public static readonly BindableProperty ColorProperty = P.Create<ActivityIndicator>("Color", typeof(Color), Color.Default);
        public static readonly BindableProperty IsRunningProperty = P.Create<ActivityIndicator>("IsRunning", typeof(bool), false);
        public Color Color { get { return (Color)GetValue(ColorProperty); } set { SetValue(ColorProperty, value); } }
        public bool IsRunning { get { return (bool)GetValue(IsRunningProperty); } set { SetValue(IsRunningProperty, value); } }
    }

    public class ProgressBar : View
    {
        public static readonly BindableProperty ProgressProperty = P.Create<ProgressBar>("Progress", typeof(double), 0d);
        public double Progress { get { return (double)GetValue(ProgressProperty); } set { SetValue(ProgressProperty, value); } }
        internal override Size NativeSize(double widthConstraint, double heightConstraint) { return new Size(100, 10); }
    }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = P.Create<Image>("Source", typeof(ImageSource), null, true);
        public static readonly BindableProperty AspectProperty = P.Create<Image>("Aspect", typeof(Aspect), Aspect.AspectFit);
        public ImageSource Source { get { return (ImageSource)GetValue(SourceProperty); } set { SetValue(SourceProperty, value); } }
        public Aspect Aspect { get { return (Aspect)GetValue(AspectProperty); } set { SetValue(AspectProperty, value); } }
    }

    public abstract class ImageSource : Element
    {
        internal abstract string Name { get; }

        public static ImageSource FromFile(string file) { return new FileImageSource { File = file }; }

        public static ImageSource FromResource(string resource, Assembly sourceAssembly = null)
        {
            if (sourceAssembly == null)
                sourceAssembly = Assembly.GetCallingAssembly();
            var asm = sourceAssembly;
            return new StreamImageSource { Stream = t => System.Threading.Tasks.Task.FromResult(asm.GetManifestResourceStream(resource)), ResourceName = resource };
        }

        public static ImageSource FromStream(Func<Stream> stream)
        {
            return new StreamImageSource { Stream = t => System.Threading.Tasks.Task.FromResult(stream()) };
        }

        public static ImageSource FromUri(Uri uri) { return new UriImageSource { Uri = uri }; }

        public static implicit operator ImageSource(string source) { return FromFile(source); }
        public static implicit operator ImageSource(Uri uri) { return FromUri(uri); }
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; }
        internal override string Name { get { return File; } }
        public static implicit operator FileImageSource(string file) { return new FileImageSource { File = file }; }
        public static implicit operator string(FileImageSource file) { return file == null ? null : file.File; }
    }

    public class StreamImageSource : ImageSource
    {
        internal string ResourceName;
        public Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<Stream>> Stream { get; set; }
        internal override string Name { get { return ResourceName ?? "(stream)"; } }
    }

    public sealed class UriImageSource : ImageSource
    {
        public Uri Uri { get; set; }
        internal override string Name { get { return Uri == null ? null : Uri.ToString(); } }
    }

    public abstract class WebViewSource : BindableObject
    {
        public static implicit operator WebViewSource(string url) { return new UrlWebViewSource { Url = url }; }
        public static implicit operator WebViewSource(Uri url) { return new UrlWebViewSource { Url = url.ToString() }; }
    }

    public class UrlWebViewSource : WebViewSource
    {
        public string Url { get; set; }
    }

    public class HtmlWebViewSource : WebViewSource
    {
        public string Html { get; set; }
        public string BaseUrl { get; set; }
    }

    public class WebNavigatingEventArgs : EventArgs
    {
        public WebNavigatingEventArgs(string url) { Url = url; }
        public string Url { get; private set; }
        public bool Cancel { get; set; }
    }

    public class WebView : View
    {
        public static readonly BindableProperty SourceProperty = P.Create<WebView>("Source", typeof(WebViewSource), null);
        public WebViewSource Source { get { return (WebViewSource)GetValue(SourceProperty); } set { SetValue(SourceProperty, value); } }
        public event EventHandler<WebNavigatingEventArgs> Navigating;
        public event EventHandler<EventArgs> Navigated;
        /// <summary>
        /// In this stub CanGoBack is always false and GoBack and Eval do nothing, while
        /// Xamarin.Forms reports and walks the page history and runs the script in the page;
        /// Navigating and Navigated are declared but never raised here.
        /// </summary>
        public bool CanGoBack { get { return false; } }
        public void GoBack() { }
        public void Eval(string script) { }
        internal override Size NativeSize(double widthConstraint, double heightConstraint) { return new Size(widthConstraint, heightConstraint); }
    }

    public class ElementTemplate
    {
        internal Func<object> Factory;

        public object CreateContent()
        {
            return Factory == null ? null : Factory();
        }
    }

    public class DataTemplate : ElementTemplate
    {
        public DataTemplate() { }
        public DataTemplate(Func<object> loadTemplate) { Factory = loadTemplate; }
        public DataTemplate(Type type) { Factory = () => Activator.CreateInstance(type); }
    }

    public abstract class Cell : Element
    {
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create("IsEnabled", typeof(bool), typeof(Cell), true);
        public bool IsEnabled { get { return (bool)GetValue(IsEnabledProperty); } set { SetValue(IsEnabledProperty, value); } }
        public double Height { get; set; }

        /// <summary>
        /// Appearing and Disappearing are never raised in this stub, whereas Xamarin.Forms raises
        /// them as a ListView shows and hides the cell.
        /// </summary>
        public event EventHandler Tapped;
        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        protected internal virtual void OnTapped()
        {
            var handler = Tapped;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    [ContentProperty("View")]
    public class ViewCell : Cell
    {
        View view;

        public View View
        {
            get { return view; }
            set
            {
                if (view != null)
                    RemoveLogicalChild(view);
                view = value;
                if (view != null)
                    AddLogicalChild(view);
            }
        }
    }

    public class TextCell : Cell
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(TextCell), null);
        public static readonly BindableProperty DetailProperty = BindableProperty.Create("Detail", typeof(string), typeof(TextCell), null);
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public string Detail { get { return (string)GetValue(DetailProperty); } set { SetValue(DetailProperty, value); } }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem) { SelectedItem = selectedItem; }
        public object SelectedItem { get; private set; }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item) { Group = group; Item = item; }
        public object Group { get; private set; }
        public object Item { get; private set; }
    }

    public abstract class ItemsView<TVisual> : View where TVisual : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create("ItemsSource", typeof(IEnumerable), typeof(ItemsView<TVisual>), null,
            propertyChanged: (b, o, n) => ((ItemsView<TVisual>)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create("ItemTemplate", typeof(DataTemplate), typeof(ItemsView<TVisual>), null,
            propertyChanged: (b, o, n) => ((ItemsView<TVisual>)b).Rebuild());

        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }
        public DataTemplate ItemTemplate { get { return (DataTemplate)GetValue(ItemTemplateProperty); } set { SetValue(ItemTemplateProperty, value); } }

        void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            var o = oldValue as INotifyCollectionChanged;
            if (o != null)
                o.CollectionChanged -= OnCollectionChanged;
            var n = newValue as INotifyCollectionChanged;
            if (n != null)
                n.CollectionChanged += OnCollectionChanged;
            Rebuild();
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Rebuild();
        }

        internal abstract void Rebuild();

        protected virtual void SetupContent(TVisual content, int index) { }
        protected virtual void UnhookContent(TVisual content) { }

        internal void Setup(TVisual content, int index) { SetupContent(content, index); }
        internal void Unhook(TVisual content) { UnhookContent(content); }
    }

    public class ListView : ItemsView<Cell>
    {
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create("SelectedItem", typeof(object), typeof(ListView), null, BindingMode.OneWayToSource,
            propertyChanged: (b, o, n) => ((ListView)b).RaiseItemSelected(n));
        public static readonly BindableProperty RowHeightProperty = BindableProperty.Create("RowHeight", typeof(int), typeof(ListView), -1);
        public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Create("HasUnevenRows", typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty SeparatorVisibilityProperty = BindableProperty.Create("SeparatorVisibility", typeof(SeparatorVisibility), typeof(ListView), SeparatorVisibility.Default);
        public static readonly BindableProperty SeparatorColorProperty = BindableProperty.Create("SeparatorColor", typeof(Color), typeof(ListView), Color.Default);
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create("Header", typeof(object), typeof(ListView), null, propertyChanged: (b, o, n) => ((ListView)b).Rebuild());
        public static readonly BindableProperty HeaderTemplateProperty = BindableProperty.Create("HeaderTemplate", typeof(DataTemplate), typeof(ListView), null, propertyChanged: (b, o, n) => ((ListView)b).Rebuild());
        public static readonly BindableProperty FooterProperty = BindableProperty.Create("Footer", typeof(object), typeof(ListView), null, propertyChanged: (b, o, n) => ((ListView)b).Rebuild());
        public static readonly BindableProperty FooterTemplateProperty = BindableProperty.Create("FooterTemplate", typeof(DataTemplate), typeof(ListView), null, propertyChanged: (b, o, n) => ((ListView)b).Rebuild());
        /// <summary>
        /// Pull to refresh is only stored in this stub: nothing reads IsPullToRefreshEnabled or
        /// runs RefreshCommand, unlike Xamarin.Forms, which sets IsRefreshing and runs the command
        /// when the user pulls the list.
        /// </summary>
        public static readonly BindableProperty IsPullToRefreshEnabledProperty = BindableProperty.Create("IsPullToRefreshEnabled", typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create("IsRefreshing", typeof(bool), typeof(ListView), false, BindingMode.TwoWay);
        public static readonly BindableProperty RefreshCommandProperty = BindableProperty.Create("RefreshCommand", typeof(ICommand), typeof(ListView), null);

        readonly List<Cell> cells = new List<Cell>();
        internal readonly List<object> CellItems = new List<object>();
        internal View HeaderView, FooterView;

        public object SelectedItem { get { return GetValue(SelectedItemProperty); } set { SetValue(SelectedItemProperty, value); } }
        public int RowHeight { get { return (int)GetValue(RowHeightProperty); } set { SetValue(RowHeightProperty, value); } }
        public bool HasUnevenRows { get { return (bool)GetValue(HasUnevenRowsProperty); } set { SetValue(HasUnevenRowsProperty, value); } }
        public SeparatorVisibility SeparatorVisibility { get { return (SeparatorVisibility)GetValue(SeparatorVisibilityProperty); } set { SetValue(SeparatorVisibilityProperty, value); } }
        public Color SeparatorColor { get { return (Color)GetValue(SeparatorColorProperty); } set { SetValue(SeparatorColorProperty, value); } }
        public object Header { get { return GetValue(HeaderProperty); } set { SetValue(HeaderProperty, value); } }
        public DataTemplate HeaderTemplate { get { return (DataTemplate)GetValue(HeaderTemplateProperty); } set { SetValue(HeaderTemplateProperty, value); } }
        public object Footer { get { return GetValue(FooterProperty); } set { SetValue(FooterProperty, value); } }
        public DataTemplate FooterTemplate { get { return (DataTemplate)GetValue(FooterTemplateProperty); } set { SetValue(FooterTemplateProperty, value); } }
        public bool IsPullToRefreshEnabled { get { return (bool)GetValue(IsPullToRefreshEnabledProperty); } set { SetValue(IsPullToRefreshEnabledProperty, value); } }
        public bool IsRefreshing { get { return (bool)GetValue(IsRefreshingProperty); } set { SetValue(IsRefreshingProperty, value); } }
        public ICommand RefreshCommand { get { return (ICommand)GetValue(RefreshCommandProperty); } set { SetValue(RefreshCommandProperty, value); } }

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        internal IList<Cell> Cells { get { return cells; } }

        void RaiseItemSelected(object item)
        {
            var handler = ItemSelected;
            if (handler != null)
                handler(this, new SelectedItemChangedEventArgs(item));
        }

        /// <summary>
        /// ScrollTo does nothing in this stub, while Xamarin.Forms scrolls the list so the item
        /// sits at the given position.
        /// </summary>
        public void ScrollTo(object item, ScrollToPosition position, bool animated) { }

        internal void NotifyRowTapped(Cell cell)
        {
            int index = cells.IndexOf(cell);
            if (index < 0)
                return;
            var item = CellItems[index];
            cell.OnTapped();
            SelectedItem = item;
            var handler = ItemTapped;
            if (handler != null)
                handler(this, new ItemTappedEventArgs(null, item));
        }

        View MakeHeaderFooter(object value, DataTemplate template)
        {
            if (value == null && template == null)
                return null;
            var content = template != null ? template.CreateContent() : value;
            var view = content as View ?? (content is ViewCell ? ((ViewCell)content).View : null);
            if (view == null && value != null)
                view = new Label { Text = value.ToString() };
            if (view != null && template != null && value != null)
                view.BindingContext = value;
            return view;
        }

        internal override void Rebuild()
        {
            foreach (var cell in cells)
            {
                Unhook(cell);
                RemoveLogicalChild(cell);
            }
            cells.Clear();
            CellItems.Clear();
            if (HeaderView != null)
                RemoveLogicalChild(HeaderView);
            if (FooterView != null)
                RemoveLogicalChild(FooterView);
            HeaderView = MakeHeaderFooter(Header, HeaderTemplate);
            if (HeaderView != null)
                AddLogicalChild(HeaderView);
            if (ItemsSource != null)
            {
                int index = 0;
                foreach (var item in ItemsSource.Cast<object>().ToList())
                {
                    var content = ItemTemplate != null ? ItemTemplate.CreateContent() : null;
                    var cell = content as Cell;
                    if (cell == null && content is View)
                        cell = new ViewCell { View = (View)content };
                    if (cell == null)
                        cell = new TextCell { Text = item == null ? "" : item.ToString() };
                    cell.BindingContext = item;
                    cells.Add(cell);
                    CellItems.Add(item);
                    AddLogicalChild(cell);
                    Setup(cell, index++);
                }
            }
            FooterView = MakeHeaderFooter(Footer, FooterTemplate);
            if (FooterView != null)
                AddLogicalChild(FooterView);
            InvalidateMeasureInternal();
            if (Width > 0)
                ArrangeRows();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            ArrangeRows();
        }

        internal override void RedoLayout()
        {
            base.RedoLayout();
            ArrangeRows();
        }

        void ArrangeRows()
        {
            double y = 0, rowHeight = RowHeight > 0 ? RowHeight : 44;
            foreach (var e in LogicalChildren)
            {
                var view = e is ViewCell ? ((ViewCell)e).View : e as View;
                if (view == null)
                {
                    y += rowHeight;
                    continue;
                }
                double h = HasUnevenRows || RowHeight <= 0 ? view.Measure(Width, double.PositiveInfinity).Request.Height : rowHeight;
                Layout.LayoutChildIntoBoundingRegion(view, new Rectangle(0, y, Width, h));
                y += h;
            }
        }

        internal override Size NativeSize(double widthConstraint, double heightConstraint)
        {
            return new Size(widthConstraint, (RowHeight > 0 ? RowHeight : 44) * cells.Count);
        }
    }

    public enum ScrollToPosition { MakeVisible, Start, Center, End }
}
