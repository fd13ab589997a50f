using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SmartSDR.Utils.Wpf
{
    public static class DependencyObjectExtension
    {
        /// <summary>
        /// The nearest ancestor of type T (visual tree, else logical tree), or null.
        /// </summary>
        public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            // The loop steps up before it tests the type, so the starting element is never
            // returned even when it is itself a T.
            DependencyObject parent = child;
            do
            {
                // The visual parent comes first because elements inside templates have no logical
                // parent. Non-Visual elements, or a visual root with no visual parent, fall back
                // to the logical tree.
                parent = (parent is Visual ? VisualTreeHelper.GetParent(parent) : null) ?? LogicalTreeHelper.GetParent(parent);
            }
            while (parent != null && !(parent is T));

            return parent as T;
        }

        /// <summary>
        /// All descendants of type T in the visual tree (templates included).
        /// </summary>
        public static List<T> FindChildren<T>(this DependencyObject parent) where T : DependencyObject
        {
            var children = new List<T>();
            // Depth-first and pre-order: each match comes before its own descendants. Recursion
            // depth equals the visual tree depth.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) children.Add(t);
                children.AddRange(child.FindChildren<T>());
            }
            return children;
        }

        /// <summary>
        /// All descendants of type T in the logical tree: usable before the control is loaded.
        /// </summary>
        public static IEnumerable<T> FindChildObjects<T>(this DependencyObject parent) where T : DependencyObject
        {
            // The logical tree can hold plain content such as strings, so only DependencyObject
            // children are walked. Results are lazy and produced only while enumerated.
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                if (child is T t) yield return t;
                foreach (var descendant in child.FindChildObjects<T>())
                    yield return descendant;
            }
        }
    }
}
