using System;
using System.Windows.Input;
using OxyPlot;

namespace Velsavel.Products.AquaflexApp.Models
{
	/// <summary>
	/// A named command of a chart, e.g. an item of its context menu
	/// </summary>
	public class OxyPlotCustomCommand<T> : ICommand
	{
		readonly Action<T> execute;

		public OxyPlotCustomCommand(string name, Action<T> execute, bool isChecked)
		{
			Name = name;
			IsChecked = isChecked;
			this.execute = execute;
		}

		public string Name { get; private set; }
		public bool IsChecked { get; set; }

		public event EventHandler CanExecuteChanged;

		/// <summary>
		/// Always executable; nothing here changes that, so CanExecuteChanged stays silent.
		/// </summary>
		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			// The parameter must be a T; another type throws InvalidCastException, and null works
			// only for reference or nullable T.
			execute((T)parameter);
		}
	}

	/// <summary>
	/// A plot controller command calling a handler with the view and the input event
	/// </summary>
	public class OxyPlotCustomControllerCommand<T> : IViewCommand<T> where T : OxyInputEventArgs
	{
		readonly Action<object, T> handler;

		public OxyPlotCustomControllerCommand(Action<object, T> handler)
		{
			this.handler = handler;
		}

		public void Execute(IView view, IController controller, T args)
		{
			handler(view, args);
		}

		/// <summary>
		/// Entry point used by the controller; args must be a T or the cast throws. The controller
		/// itself is not handed to the handler.
		/// </summary>
		public void Execute(IView view, IController controller, OxyInputEventArgs args)
		{
			Execute(view, controller, (T)args);
		}
	}
}
