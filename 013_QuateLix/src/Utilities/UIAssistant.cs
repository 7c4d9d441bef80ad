using System.Windows;
using System.Windows.Media;

namespace QuateLix.Utilities
{
    public static class UIAssistant
    {

        /// <summary>
        /// Walks up from child and returns the nearest ancestor of type T, or null when none
        /// exists; child itself is never returned even if it is a T.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            T result = null;

            if (child != null)
            {
                DependencyObject parentObject = null;

                // For ContentElements, you can get the parent using LogicalTreeHelper, but I do this to be more generic
                //      so that it works with any content/logical element.
                ContentElement child_as_ce = child as ContentElement;
                if (child_as_ce != null)
                {
                    // ContentElements are not Visuals, so VisualTreeHelper.GetParent would throw
                    // on them; their parent comes from content or logical links instead.
                    parentObject = ContentOperations.GetParent(child_as_ce);
                    if (parentObject == null)
                    {
                        FrameworkContentElement fce = child_as_ce as FrameworkContentElement;
                        parentObject = fce != null ? fce.Parent : null;
                    }
                }
                else
                {
                    // We're working with a normal Visual element, that we can use the more-performant VisualTreeHelper.
                    parentObject = VisualTreeHelper.GetParent(child);
                }

                if (parentObject != null)
                {
                    // first try to cast the parent to T, else recurse to the next parent
                    T t = parentObject as T;
                    if (t != null)
                        result = t;
                    else
                        result = FindParent<T>(parentObject);
                }
            }

            return result;
        }
    }
}
