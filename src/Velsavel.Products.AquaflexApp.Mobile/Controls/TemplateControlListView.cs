/*
 * A ListView that works out its height from fixed sizes instead of measuring its rows: header
 * height plus footer height plus one fixed row height per item in ItemsSource. Each measurement is
 * cached per constraint pair. The cache is cleared when the observed collection raises
 * CollectionChanged, when a child is added or removed, and when the measure is invalidated.
 * Tapping an item clears the selection straight away.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp.Controls
{
    public class TemplateControlListView : ListView
    {
        double headerHeight;
        double footerHeight;
        double controlHeight;

        INotifyCollectionChanged notifyitemssource;

        /// <summary>
        /// Keyed by the exact width and height constraints passed to GetSizeRequest. Any change in
        /// item count must clear it, or the height cached for the old count is returned.
        /// </summary>
        readonly Dictionary<Size, SizeRequest> measureCache = new Dictionary<Size, SizeRequest>();

        public TemplateControlListView(double ControlHeight, double HeaderHeight, double FooterHeight)
        {
            controlHeight = ControlHeight;
            headerHeight = HeaderHeight;
            footerHeight = FooterHeight;

            // After each tap on a real item, SelectedItem is reset, so no row stays selected.
            ItemTapped += (s, e) => 
            {
                if (e.Item == null)
                    return;

                SelectedItem = null;
            };
        }

        protected override void OnPropertyChanged(String propertyName = null)
        {
            if (propertyName == ItemsSourceProperty.PropertyName)
            {
                // Setting ItemsSource to null detaches the handler from the last observed
                // collection. A new observable collection is subscribed so that adding or removing
                // items remeasures the view.
                if (ItemsSource == null && notifyitemssource != null)
                    notifyitemssource.CollectionChanged -= notifyitemssource_CollectionChanged;
                else if (ItemsSource != null && ItemsSource is INotifyCollectionChanged)
                {
                    notifyitemssource = ItemsSource as INotifyCollectionChanged;
                    notifyitemssource.CollectionChanged += notifyitemssource_CollectionChanged;
                }
            }

            base.OnPropertyChanged(propertyName);
        }

        void notifyitemssource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateMeasure();
        }

        protected override void InvalidateMeasure()
        {
            measureCache.Clear();
            base.InvalidateMeasure();
        }

        protected override void OnChildAdded(Element child)
        {
            measureCache.Clear();
            base.OnChildAdded(child);
        }

        protected override void OnChildRemoved(Element child)
        {
            measureCache.Clear();
            base.OnChildRemoved(child);
        }

        public override SizeRequest GetSizeRequest(double widthConstraint, double heightConstraint)
        {
            var id = new Size(widthConstraint, heightConstraint);

            SizeRequest request;
            if (measureCache.TryGetValue(id, out request))
            {
                return request;
            }

            var height = headerHeight + footerHeight;

            if (ItemsSource != null)
            {
                // ItemsSource is only IEnumerable, so counting enumerates it. Example: header 40,
                // footer 20, row height 50 and 3 items give 40 + 20 + 150 = 210.
                var itemcount = ItemsSource.OfType<object>().Count();
                height = height + (itemcount * controlHeight);

                // The requested height covers every row, while the minimum height is only header
                // plus footer. The width is taken from WidthRequest, which is -1 when unset.
                request = new SizeRequest(new Size(WidthRequest, height), new Size(WidthRequest, headerHeight + footerHeight));
            }
            else
            {
                // Without an ItemsSource, the requested and minimum heights are both header plus
                // footer.
                request = new SizeRequest(new Size(WidthRequest, height), new Size(WidthRequest, height));
            }
            measureCache[id] = request;

            return request;
        }
    }
}
