using Velsavel.Products.AquaflexApp.Mobile.Controls;

namespace Velsavel.Products.AquaflexApp.Mobile.Views.Connect
{
	/// <summary>
	/// A state of the SI177's inputs: its title and value
	/// </summary>
	public class SI177InputStateItemTemplate : LabelledSettingValue
	{
	}
}
