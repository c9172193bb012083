/*
 * Adds a depth-first search of the WPF visual tree that returns the first descendant of type T
 * under a parent, or null when there is none.
 */
using System.Windows;
using System.Windows.Media;


namespace WellaFen.EvtaZo.Business.MainApplication.Common
{
    public static class ExtensionMethods
    {
            public static T GetVisualChild<T>(this DependencyObject parent) where T : DependencyObject
            {
                T child = default(T);
                int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < numVisuals; i++)
                {
                    var v = VisualTreeHelper.GetChild(parent, i);
                    child = v as T;
                    if (child == null)
                    {
                        // A child that is not T is searched through its whole subtree before the
                        // next sibling is tried.
                        child = GetVisualChild<T>(v);
                    }
                    if (child != null)
                    {
                        break;
                    }
                }
                return child;
            }
    }
}
