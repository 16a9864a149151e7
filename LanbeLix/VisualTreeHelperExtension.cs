using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace LanbeLix
{
    public static class VisualTreeHelperExtension
    {
        /// <summary> 
        /// Finds a parent of given item on the visual tree. 
        /// </summary> 
        /// <typeparam name="T">The type of the queried item.</typeparam> 
        /// <param name="child">A direct or indirect child of the 
        /// queried item.</param> 
        /// <returns>The first parent item that matches the submitted 
        /// type parameter. If not matching item can be found, a null 
        /// reference is being returned.</returns> 
        public static T TryFindParent<T>(this DependencyObject child)
            where T : DependencyObject
        {
            //get parent item 
            DependencyObject parentObject = child.GetParentObject();

            //we've reached the end of the tree 
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for 
            T parent = parentObject as T;
            // The first match nearest to the child wins; recursion goes one level per ancestor
            // skipped.
            if (parent != null)
            {
                return parent;
            }
            else
            {
                //use recursion to proceed with next level 
                return TryFindParent<T>(parentObject);
            }
        }

        /// <summary> 
        /// This method is an alternative to WPF's 
        /// <see cref="VisualTreeHelper.GetParent"/> method, which also 
        /// supports content elements. Keep in mind that for content element, 
        /// this method falls back to the logical tree of the element! 
        /// </summary> 
        /// <param name="child">The item to be processed.</param> 
        /// <returns>The submitted item's parent, if available. Otherwise 
        /// null.</returns> 
        public static DependencyObject GetParentObject(this DependencyObject child)
        {
            if (child == null) return null;

            //handle content elements separately 
            var contentElement = child as ContentElement;
            if (contentElement != null)
            {
                // VisualTreeHelper.GetParent throws for content elements, so the content parent is
                // tried first and the logical Parent is the fallback.
                DependencyObject parent = ContentOperations.GetParent(contentElement);
                if (parent != null) return parent;

                var fce = contentElement as FrameworkContentElement;
                // A content element without either parent ends the walk here and never reaches
                // VisualTreeHelper.
                return fce != null ? fce.Parent : null;
            }

            //also try searching for parent in framework elements (such as DockPanel, etc) 
            var frameworkElement = child as FrameworkElement;
            if (frameworkElement != null)
            {
                // The logical parent is preferred; elements without one, such as template parts,
                // fall through to their visual parent.
                DependencyObject parent = frameworkElement.Parent;
                if (parent != null) return parent;
            }

            //if it's not a ContentElement/FrameworkElement, rely on VisualTreeHelper 
            return VisualTreeHelper.GetParent(child);
        }

        /// <summary> 
        /// Traverses the visual tree upwards for the given depedency object 
        /// and returns each of its parents in turn. 
        /// </summary> 
        /// <param name="child">The element to be processed.</param> 
        /// <returns>The submitted element's parents, if available. Otherwise 
        /// an empty sequence.</returns> 
        public static IEnumerable<DependencyObject> TraverseParents(this DependencyObject child)
        {
            // The child itself is never yielded; the sequence starts with its first parent.
            if (child == null) yield break;

            DependencyObject current = child;
            do
            {
                // Parents are looked up lazily, so a caller that stops early never walks to the
                // root.
                current = GetParentObject(current);
                if (current != null)
                    yield return current;
            } while (current != null);
        }

        /// <summary> 
        /// Tries to locate given items within the visual tree, 
        /// starting with the dependency object at a given position.  
        /// </summary> 
        /// <typeparam name="T">The type of the element to be found 
        /// on the visual tree, not including the frameworkElement 
        /// itself.</typeparam> 
        /// <param name="parent">The parent to be searched. </param> 
        /// <returns>All items that match the submitted 
        /// type parameter. 
        /// </returns> 
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent)
            where T : DependencyObject
        {
            // GetChildrenCount accepts only a Visual or Visual3D, so unlike FindChildren this
            // rejects null and content elements; the parent itself is never returned.
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            var childIndex = 0;
            unchecked
            {
                // Depth first: each match is yielded before its own descendants, then the next
                // sibling follows.
                while (childIndex < childrenCount)
                {
                    var child = VisualTreeHelper.GetChild(parent, childIndex);
                    var candidate = child as T;
                    if (candidate != null)
                    {
                        yield return candidate;
                    }
                    // Each tree level adds one nested iterator, so deep trees cost one iterator
                    // per level.
                    foreach (var match in FindVisualChildren<T>(child))
                    {
                        yield return match;
                    }
                    childIndex ++;
                }
            }            
        }

        /// <summary> 
        /// Tries to locate given items within the visual tree, 
        /// starting with the dependency object at a given position.  
        /// </summary> 
        /// <typeparam name="T">The type of the element to be found 
        /// on the visual tree, not including the frameworkElement 
        /// itself.</typeparam> 
        /// <param name="source">The parent to be searched. </param> 
        /// <returns>All items that match the submitted 
        /// type parameter. 
        /// </returns> 
        public static IEnumerable<T> FindChildren<T>(this DependencyObject source) where T : DependencyObject
        {
            // A null source gives an empty sequence.
            if (source != null)
            {
                // Framework and content elements are walked through their logical children, so
                // parts created by a control template are not reached here.
                var childs = GetChildObjects(source);
                foreach (DependencyObject child in childs)
                {
                    // Same order as FindVisualChildren: a match comes before its descendants.
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (var item in FindChildren<T>(child))
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary> 
        /// This method is an alternative to WPF's 
        /// <see cref="VisualTreeHelper.GetChild"/> method, which also 
        /// supports content elements. Keep in mind that for content elements,  
        /// this method falls back to the logical tree of the element. 
        /// </summary> 
        /// <param name="parent">The item to be processed.</param> 
        /// <returns>The submitted item's child elements, if available. 
        /// </returns> 
        public static IEnumerable<DependencyObject> GetChildObjects(this DependencyObject parent)
        {
            if (parent == null) yield break;

            // handle content elements separately 
            if (parent is ContentElement || parent is FrameworkElement)
            {
                // Logical children can be plain objects such as strings; only dependency objects
                // are passed on.
                foreach (object obj in LogicalTreeHelper.GetChildren(parent))
                {
                    if (obj is DependencyObject)
                        yield return (DependencyObject)obj;
                }
            }
            else
            {
                // Reached only for objects that are neither framework nor content elements, such
                // as plain visuals.
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    yield return VisualTreeHelper.GetChild(parent, i);
                }
            }
        }
    }
}
