/*
 * Re-raises selection changes only when the index really changes, skipping the first selection
 * after creation or after the binding context is cleared.
 */
using System;

using Xamarin.Forms;

namespace Velsavel.Products.AquaflexApp
{
  public class LogIntervalPicker : Picker
  {
    /// <summary>
    /// -1 means no baseline selection has been recorded yet.
    /// </summary>
    int prevIndex = -1;

    public int PrevSelectedIndex
    {
      get
      {
        return this.prevIndex;
      }
      private set
      {
        this.prevIndex = value;
      }
    }

    public new event EventHandler SelectedIndexChanged;

    public LogIntervalPicker()
      : base()
    {
      base.SelectedIndexChanged += (s, e) =>
      {
        // The first change only records a baseline, so if binding sets index 2, no event fires.
        if (this.PrevSelectedIndex < 0)
        {
          this.PrevSelectedIndex = this.SelectedIndex;
          return;
        }

        if (this.PrevSelectedIndex == this.SelectedIndex)
          return;

        if (this.SelectedIndexChanged != null)
          this.SelectedIndexChanged(s, e);

        this.PrevSelectedIndex = this.SelectedIndex;
      };
    }

    protected override void OnBindingContextChanged()
    {
      if(this.BindingContext == null)
      {
        // Reset so the next binding's initial selection is again treated as a baseline.
        this.PrevSelectedIndex = -1;
      }
      base.OnBindingContextChanged();
    }

    protected override void OnPropertyChanging(string propertyName = null)
    {
      base.OnPropertyChanging(propertyName);
    }

    protected override void OnPropertyChanged(string propertyName = null)
    {
      base.OnPropertyChanged(propertyName);
    }
  }
}
