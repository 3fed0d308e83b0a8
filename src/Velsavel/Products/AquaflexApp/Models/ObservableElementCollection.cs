/*
 * Presents an OxyPlot ElementCollection as an observable sequence of only its elements of type T.
 * Enumeration filters the live collection on each use. The collection's own change events are
 * turned into NotifyCollectionChanged Add and Remove events, whose indexes count positions among T
 * elements only. A snapshot of the previous contents is kept so removals can be placed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

using OxyPlot;

namespace Velsavel.Products.AquaflexApp.Models
{
	/// <summary>
	/// Subclass of OxyPlot's ElementCollection class. Adds an observable notification mechanism.
	/// </summary>
	/// <typeparam name="ET">An element type, eg. <see cref="OxyPlot.Series.Series">OxyPlot.Series.Series</see></typeparam>
	public class ObservableElementCollection<ET, T> : IEnumerable<T>, INotifyCollectionChanged, INotifyPropertyChanged where ET : Element
	{
		ElementCollection<ET> elementCollection;
		IEnumerable<T> baseCollection { get { return elementCollection.OfType<T>(); } }

		/// <summary>
		/// Initialises an instance of <see cref="ObservableElementCollection{ET}">ObservableElementCollection&lt;ET&gt;</see>
		/// </summary>
		/// <param name="collection"></param>
		public ObservableElementCollection(ElementCollection<ET> collection)
		{
			elementCollection = collection;

			// Holds the contents from before the latest change. Removed items are already gone
			// from the live collection, so their old positions can only be found here.
			List<ET> orgList = elementCollection.ToList();
			elementCollection.CollectionChanged += new EventHandler<ElementCollectionChangedEventArgs<ET>>((s, e) =>
				{
					if (CollectionChanged != null)
					{
						if (e.AddedItems.OfType<T>().Any())
						{
							// The index counts the T elements before the first added one. With
							// existing T elements [A, B] and C added after them, the index is 2.
							int index = baseCollection.TakeWhile(q => !e.AddedItems.OfType<T>().Contains(q)).Count();
							CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e.AddedItems.OfType<T>().ToList(), index));
						}
						if (e.RemovedItems.OfType<T>().Any())
						{
							// For example, a snapshot with T elements [A, B, C] and B removed
							// gives index 1.
							int index = orgList.OfType<T>().TakeWhile(q => !e.RemovedItems.OfType<T>().Contains(q)).Count();
							CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, e.RemovedItems.OfType<T>().ToList(), index));

						}
					}
					// Refreshed after every change, even with no subscribers, so the next removal
					// is measured against current contents.
					orgList = elementCollection.ToList();
				});
		}


		#region IEnumerable<T> Members

		public IEnumerator<T> GetEnumerator()
		{
			return baseCollection.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return baseCollection.GetEnumerator();
		}

		#endregion


		#region INotifyCollectionChanged Members

		public event NotifyCollectionChangedEventHandler CollectionChanged;

		#endregion

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion
	}
}
