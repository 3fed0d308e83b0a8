/*
 * A Picker whose item strings come from each ItemsSource element's ToString, with SelectedItem as
 * a two-way bindable property. A user pick maps the index to its item, raises SelectionChanging,
 * then sets SelectedItem. A bound SelectedItem change is turned back into an index. Replacing
 * ItemsSource reselects the previous item if the new source contains it.
 */
using System;
using System.Collections;
using System.Linq;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
    public class SelectionChangingEventArgs : EventArgs
    {
        public object SelectedItem { get; set; }
    }

    /// <summary>
    /// A picker whose items come from ItemsSource and whose selection binds to SelectedItem
    /// </summary>
    public class BindablePicker : Picker
    {
        /// <summary>
        /// Each change of SelectedItem, from a binding or from code, runs SelectItem to move the
        /// visible index.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create("SelectedItem", typeof(object), typeof(BindablePicker), null, BindingMode.TwoWay, null,
            (b, o, n) => ((BindablePicker)b).SelectItem(n));

        IEnumerable itemsSource;

        public event EventHandler<SelectionChangingEventArgs> SelectionChanging;

        public BindablePicker()
        {
            SelectedIndexChanged += (s, e) => {
                // A negative index, a missing source or an index past its end gives null.
                var item = SelectedIndex >= 0 ? itemsSource?.Cast<object>().ElementAtOrDefault(SelectedIndex) : null;
                // Stops the loop: setting SelectedItem moves SelectedIndex through SelectItem,
                // which raises this handler again, but the item then equals SelectedItem and
                // nothing more runs.
                if (!Equals(item, SelectedItem))
                {
                    // Listeners see the new item before SelectedItem changes.
                    SelectionChanging?.Invoke(this, new SelectionChangingEventArgs { SelectedItem = item });
                    SelectedItem = item;
                }
            };
        }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                // The selection is read before the items are replaced so it can be restored
                // afterwards.
                var selected = SelectedItem;
                itemsSource = value;
                Items.Clear();
                // A null source leaves the picker empty.
                foreach (var item in value ?? new object[0])
                {
                    Items.Add(item.ToString());
                }
                SelectItem(selected);
            }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        void SelectItem(object item)
        {
            // IndexOf compares with Equals, e.g. "B" in ["A","B"] gives 1. A null source, a null
            // item or an item not in the source gives -1, meaning no selection.
            SelectedIndex = itemsSource == null || item == null ? -1 : itemsSource.Cast<object>().ToList().IndexOf(item);
        }
    }
}
