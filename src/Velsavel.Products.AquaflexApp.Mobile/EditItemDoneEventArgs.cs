/*
 * Event data holding the old and new string values of an edited item.
 */
using System;

namespace Velsavel.Products.AquaflexApp
{
  public class EditItemDoneEventArgs : EventArgs
  {
    public string Old { get; set; }
    public string New { get; set; }
  }
}
