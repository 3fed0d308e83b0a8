/*
 * A content view that shows a title and description beside a Xamarin.Forms Picker and keeps the
 * picker, SelectedItem and SelectedIndex in step. The picker lists ItemsSource entries by their
 * ToString text. When the picker loses focus, its index is copied to SelectedIndex. That index is
 * turned into the matching item and stored as SelectedItem, which raises SelectedItemChanged, runs
 * SelectedItemChangedCommand and maps the item back to a picker index by equality.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Velsavel.Products.AquaflexApp.Mobile.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LabelledSettingPicker : ContentView
	{
		public LabelledSettingPicker()
		{
			InitializeComponent();

			titleLabel.BindingContext = this;
			descriptionLabel.BindingContext = this;
			picker.BindingContext = this;

			// The picker's choice reaches the bindable properties only when it loses focus, not on
			// each index change. Assigning SelectedIndex here starts the chain through
			// OnSelectedIndexChanged.
			picker.Unfocused += (o, e) => SelectedIndex = picker.SelectedIndex;
		}


		#region Public Properties and UI Bindable Attributes
		public static readonly BindableProperty TitleProperty =
			BindableProperty.Create("Title", typeof(string), typeof(LabelledSettingPicker));

		public static readonly BindableProperty DescriptionProperty =
			BindableProperty.Create("Description", typeof(string), typeof(LabelledSettingPicker));

		public event EventHandler SelectedItemChanged;


		public string Title
		{
			get => (string)GetValue(TitleProperty);
			set => SetValue(TitleProperty, value);
		}

		public string Description
		{
			get => (string)GetValue(DescriptionProperty);
			set => SetValue(DescriptionProperty, value);
		}
		#endregion



		#region Picker Logic
		#region Public Properties and UI Bindable Attributes
		public static readonly BindableProperty ItemsSourceProperty =
			BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(LabelledSettingPicker), null,
				propertyChanged: OnItemsSourceChanged);

		/// <summary>
		/// Two-way, so an item chosen in the picker flows back to a bound source.
		/// </summary>
		public static readonly BindableProperty SelectedItemProperty =
			BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(LabelledSettingPicker), null,
				BindingMode.TwoWay, propertyChanged: OnSelectedItemChanged);

		public static readonly BindableProperty SelectedIndexProperty =
			BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(LabelledSettingPicker), -1,
				BindingMode.OneWay, propertyChanged: OnSelectedIndexChanged);

		public static readonly BindableProperty SelectedItemChangedCommandProperty =
			BindableProperty.Create(nameof(SelectedItemChangedCommand), typeof(Command), typeof(LabelledSettingPicker));


		public IEnumerable ItemsSource
		{
			get => (IEnumerable)GetValue(ItemsSourceProperty);
			set => SetValue(ItemsSourceProperty, value);
		}

		public object SelectedItem
		{
			get => GetValue(SelectedItemProperty);
			set
			{
				SetValue(SelectedItemProperty, value);
				InternalUpdateSelectedIndex();
			}
		}

		public Command SelectedItemChangedCommand
		{
			get => (Command)GetValue(SelectedItemChangedCommandProperty);
			set => SetValue(SelectedItemChangedCommandProperty, value);
		}

		public int SelectedIndex
		{
			get => (int)GetValue(SelectedIndexProperty);
			set => SetValue(SelectedIndexProperty, value);
		}
		#endregion



		/// <summary>
		/// The last value reported to listeners. A new SelectedItem that is the same reference is
		/// not reported again.
		/// </summary>
		private object _lastNewValue;



		/// <summary>
		/// Returns the position of the first non-null item equal to SelectedItem, or -1 when there
		/// is no match or no source. For example, items A, B, C with SelectedItem B give 1. Only
		/// the picker's index is set here, not SelectedIndex.
		/// </summary>
		private void InternalUpdateSelectedIndex()
		{
			var index = -1;
			if (ItemsSource != null)
			{
				var i = 0;
				foreach (var item in ItemsSource)
				{
					if (item != null && item.Equals(SelectedItem))
					{
						index = i;
						break;
					}
					i++;
				}
			}

			picker.SelectedIndex = index;
		}

		/// <summary>
		/// Walks ItemsSource to the given position and stores that item. An index past the end
		/// leaves SelectedItem unchanged.
		/// </summary>
		private void InternalUpdateSelectedItem(int selectedIndex)
		{
			picker.SelectedIndex = selectedIndex;
			// A negative index or a missing or empty source clears the selection through the
			// setter, which also resets the picker index to -1.
			if (picker.SelectedIndex < 0 || ItemsSource == null || !ItemsSource.GetEnumerator().MoveNext())
			{
				SelectedItem = null;
				return;
			}

			var i = 0;
			foreach (var item in ItemsSource)
			{
				if (i == picker.SelectedIndex)
				{
					SetValue(SelectedItemProperty, item);
					return;
				}
				i++;
			}
		}

		private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var ctrl = (LabelledSettingPicker)bindable;

			// A null that replaces a non-null source returns early, so the picker keeps its old
			// items.
			if (Equals(newValue, null) && !Equals(oldValue, null))
				return;

			ctrl.picker.Items.Clear();
			if (!Equals(newValue, null) && newValue is IEnumerable)
				foreach (var item in newValue as IEnumerable)
					ctrl.picker.Items.Add(item.ToString());

			ctrl.InternalUpdateSelectedIndex();
		}

		private static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
		{
			// Listeners are told only when the value differs by reference from the last one
			// reported, SelectedIndex is not -1 and the old value is not null. A first selection
			// made from null therefore raises neither the event nor the command.
			var ctrl = (LabelledSettingPicker)bindable;

			// only if "real" change was made
			if (ctrl._lastNewValue != newValue && ctrl.SelectedIndex != -1 && oldValue != null)
			{
				ctrl._lastNewValue = newValue;
				var command = ctrl.SelectedItemChangedCommand;

				// EventHandler + Command
				ctrl.SelectedItemChanged?.Invoke(ctrl, new EventArgs());
				if (command != null && command.CanExecute(newValue))
					command.Execute(newValue);
			}

			// Runs on every change, reported or not, so the picker's index follows the item.
			ctrl.InternalUpdateSelectedIndex();
		}

		private static void OnSelectedIndexChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var ctrl = (LabelledSettingPicker)bindable;
			// Reached from the unfocus handler, and also from any direct assignment of a different
			// SelectedIndex.
			ctrl.InternalUpdateSelectedItem((int)newValue);
		}
		#endregion
	}
}
