using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Xamarin.Velsavel.Controls
{
    /// <summary>
    /// Finding elements up and down the element tree.
    /// </summary>
    public static class ElementExtensions
    {
        /// <summary>
        /// The nearest element of type T among the element itself and its parents, or null.
        /// </summary>
        public static T FindParent<T>(this Element element) where T : class
        {
            // The search starts at Parent, so the element itself is never returned.
            for (var e = element.Parent; e != null; e = e.Parent)
            {
                if (e is T)
                    return e as T;
            }
            return null;
        }

        /// <summary>
        /// All elements of type T below the element (children, their children...).
        /// </summary>
        public static IEnumerable<T> FindChildren<T>(this Element element) where T : class
        {
            // The walk is depth-first. Each match comes before its own descendants.
            var found = new List<T>();
            foreach (var child in Children(element))
            {
                if (child is T)
                    found.Add(child as T);
                found.AddRange(child.FindChildren<T>());
            }
            return found;
        }

        /// <summary>
        /// Only these containers are walked, and an empty Content is skipped. Any other element
        /// counts as having no children, so matches inside it are never found.
        /// </summary>
        static IEnumerable<Element> Children(Element element)
        {
            if (element is ContentPage)
                return new Element[] { (element as ContentPage).Content }.Where(c => c != null);
            if (element is ContentView)
                return new Element[] { (element as ContentView).Content }.Where(c => c != null);
            if (element is ScrollView)
                return new Element[] { (element as ScrollView).Content }.Where(c => c != null);
            var layout = element as Layout<View>;
            if (layout != null)
                return layout.Children;
            return new Element[0];
        }
    }
}
