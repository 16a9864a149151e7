/*
 * Positions are recomputed from scratch on each call and on every visibility change of a watched
 * container, so the handlers hooked by one pass are the ones the next pass or CleanResources
 * removes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DORTELIN.XControls.Enum;

namespace DORTELIN.XControls.ElementPositioner
{
    /// <summary>
    /// Gives each generated container of an items control that implements IElementPositon its
    /// place (First, Middle, Last, or Single) among the containers that are not collapsed. While
    /// attached it watches the containers' visibility, so hiding an item moves the ends; the
    /// watching is the resource CleanResources releases.
    /// </summary>
    public class ElementPositioner
    {
        private readonly List<UIElement> watchedContainers = new List<UIElement>();
        private ItemsControl owner;

        public void AdjustElementPositions(ItemsControl itemsControl)
        {
            // Unhooking first keeps repeated calls from stacking handlers on the same containers.
            CleanResources();
            owner = itemsControl;

            var positioned = new List<IElementPositon>();
            for (int i = 0; i < itemsControl.Items.Count; i++)
            {
                // Items without a generated container yield null and, like containers that do not
                // implement the interface, are skipped.
                var container = itemsControl.ItemContainerGenerator.ContainerFromIndex(i) as UIElement;
                var element = container as IElementPositon;
                if (element == null)
                {
                    continue;
                }

                // Collapsed containers are watched as well, so showing one again reruns the pass.
                container.IsVisibleChanged += ContainerIsVisibleChanged;
                watchedContainers.Add(container);
                // Only Collapsed removes an element from the row; Hidden ones keep their place.
                if (container.Visibility != Visibility.Collapsed)
                {
                    positioned.Add(element);
                }
            }

            // Places follow index order among the counted containers: three give First, Middle,
            // Last; one gives Single; none sets nothing.
            for (int i = 0; i < positioned.Count; i++)
            {
                ElementPosition position;
                if (positioned.Count == 1)
                {
                    position = ElementPosition.Single;
                }
                else if (i == 0)
                {
                    position = ElementPosition.First;
                }
                else if (i == positioned.Count - 1)
                {
                    position = ElementPosition.Last;
                }
                else
                {
                    position = ElementPosition.Middle;
                }
                positioned[i]._SetElementPosition(position);
            }
        }

        public void CleanResources()
        {
            foreach (var container in watchedContainers)
            {
                container.IsVisibleChanged -= ContainerIsVisibleChanged;
            }
            watchedContainers.Clear();
            owner = null;
        }

        private void ContainerIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // owner is null only after CleanResources, which also removes this handler.
            if (owner != null)
            {
                AdjustElementPositions(owner);
            }
        }
    }
}
