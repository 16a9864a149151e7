/*
 * Keeps the headers of items scrolled past the top of the view pinned there, nested level by
 * level. After each scroll of PART_TreeScrollViewer it unpins the previous headers and hit tests
 * the viewport's top-left corner for an item. It pins that item's header, then hit tests just
 * below the header inside the item for the next nested item, and repeats until none is found.
 * Pinned items are kept in order, outer to inner, so a later header-height change can shift the
 * one nested under it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Custom.HeaderTreeView
{
    [Description("The class GroupedHeaderListBox represents a listbox that keeps showing the current group header")]
    [StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(HeaderTreeViewItem))]
    [TemplatePart(Name = "PART_TreeScrollViewer", Type = typeof(ScrollViewer))]
    public class HeaderTreeView : TreeView
    {
        #region local members

        /// <summary>
        /// Written by OnFilter during each hit test and read right after it by GetVisibleHeaders,
        /// which descends into it when it is not null.
        /// </summary>
        private HeaderTreeViewItem _nextItem;
        private bool _skipFirst;
        /// <summary>
        /// Items pinned in the last scroll pass, outer to inner, each with its header height at
        /// pinning time.
        /// </summary>
        private List<VisibleItem> _visibleHeaders = new List<VisibleItem>();
        private const string PROPERTY_CATEGORY = "Customer HeaderTreeView Properties";

        #endregion

        #region depedendency properties

        #region DepthLength

        public static readonly DependencyProperty DepthLengthProperty =
            DependencyProperty.Register("DepthLength", typeof(double), typeof(HeaderTreeView),
                new FrameworkPropertyMetadata((double)10));

        #endregion

        #endregion

        #region properties

        #region DepthLength

        [Description("Gets or sets the depth length.")]
        [Category(PROPERTY_CATEGORY)]
        public double DepthLength
        {
            get { return (double)GetValue(DepthLengthProperty); }
            set { SetValue(DepthLengthProperty, value); }
        }

        #endregion

        #endregion

        #region events

        /// <summary>
        /// Only the tree's own PART_TreeScrollViewer triggers a recompute; scroll events bubbling
        /// up from other ScrollViewers inside the items are ignored.
        /// </summary>
        private static void ScrollViewerScrollChanged(object sender, RoutedEventArgs e)
        {
            var gridView = e.Source as HeaderTreeView;
            var scrollViewer = e.OriginalSource as ScrollViewer;
            if (!string.Equals(scrollViewer.Name, "PART_TreeScrollViewer"))
                return;
            gridView.UpdateGroupItems(scrollViewer);
        }

        private static void HeaderHeightChanged(object sender, RoutedEventArgs e)
        {
            var tree = e.Source as HeaderTreeView;
            var item = e.OriginalSource as HeaderTreeViewItem;

            tree.UpdateHeaderOffset(item);
        }

        #endregion

        #region constructors

        static HeaderTreeView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HeaderTreeView),
                new FrameworkPropertyMetadata(typeof(HeaderTreeView)));

            EventManager.RegisterClassHandler(typeof(HeaderTreeView), ScrollViewer.ScrollChangedEvent, new RoutedEventHandler(ScrollViewerScrollChanged));
            EventManager.RegisterClassHandler(typeof(HeaderTreeView), HeaderTreeViewItem.HeaderHeightChangedEvent, new RoutedEventHandler(HeaderHeightChanged));
        }

        #endregion

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is HeaderTreeViewItem);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new HeaderTreeViewItem();
        }

        /// <summary>
        /// Shifts the entry pinned right after the changed item by the change in height against
        /// that item's stored snapshot. Since the flag is reassigned on each pass, only that one
        /// entry moves. Example: snapshot 20 and new height 30 make the next entry's offset grow by
        /// 10.
        /// </summary>
        private void UpdateHeaderOffset(HeaderTreeViewItem changedItem)
        {
            var reference = false;
            double offset = 0;

            foreach (var item in _visibleHeaders)
            {
                if (reference)
                    item.Item.SetValue(HeaderTreeViewItem.HeaderOffsetPropertyKey, item.Item.HeaderOffset + (double)offset);

                reference = item.Item == changedItem;
                if (reference)
                    offset = changedItem.HeaderHeight - item.HeaderHeight;
            }
        }

        /// <summary>
        /// Every old pin is reset first, so items no longer at the top do not keep a stale offset.
        /// </summary>
        private void UpdateGroupItems(ScrollViewer scrollViewer)
        {
            foreach (var item in _visibleHeaders)
            {
                item.Item.SetValue(HeaderTreeViewItem.HeaderOffsetPropertyKey, (double)0);
                item.Item.SetValue(HeaderTreeViewItem.IsStayingPropertyKey, false);
            }

            _visibleHeaders.Clear();

            GetVisibleHeaders(scrollViewer);
        }

        private void GetVisibleHeaders(UIElement reference, UIElement lastItem = null)
        {
            var lastTreeViewItem = lastItem as HeaderTreeViewItem;
            var b = new Point(0, 0);
            var a = new Point();
            double htmax = 0;
            double translateOffset = 0;

            var hti = reference as HeaderTreeViewItem;
            if (hti != null)
            {
                a = hti.TranslatePoint(new Point(), lastItem);
                // Largest offset that keeps the header inside the item, so the header is pushed up
                // by the item's bottom edge as the item leaves.
                htmax = hti.ActualHeight - hti.HeaderHeight;
                // First level: an item 30 above the viewport gives 30. Nested: parent offset 40,
                // parent header 20 and the item 25 down in the parent give 40 + 20 - 25 = 35, just
                // below the parent's header.
                translateOffset = lastTreeViewItem == null ? -a.Y : lastTreeViewItem.HeaderOffset + lastTreeViewItem.HeaderHeight - a.Y;

                hti.SetValue(HeaderTreeViewItem.HeaderOffsetPropertyKey, Math.Min(htmax, translateOffset));
                hti.SetValue(HeaderTreeViewItem.IsStayingPropertyKey, true);
                // Next probe point: just below this header as it is now placed.
                b = new Point(0, hti.HeaderHeight + hti.HeaderOffset);

                _visibleHeaders.Add(new VisibleItem { Item = hti, HeaderHeight = hti.HeaderHeight });

                // The hit test below starts at this item itself, so its first filter call must not
                // take this same item as _nextItem.
                _skipFirst = true;
            }

            // Cleared because the skipped first filter call leaves it untouched; otherwise an item
            // from the previous level could be descended into again.
            _nextItem = null;

            //HitTest greeft de eerste visuele elementen op het aangegeven punt
            VisualTreeHelper.HitTest(reference as Visual, OnFilter, OnResult, new PointHitTestParameters(b));

            if (_nextItem != null)
                GetVisibleHeaders(_nextItem, reference);
        }

        private HitTestResultBehavior OnResult(HitTestResult result)
        {
            return HitTestResultBehavior.Stop;
        }


        /// <summary>
        /// Records each visited element as _nextItem, null for non-items, and ends the whole test
        /// at the first item that has children; other elements are skipped while their children are
        /// still tested.
        /// </summary>
        private HitTestFilterBehavior OnFilter(DependencyObject potentialHitTestTarget)
        {
            if (!_skipFirst)
                _nextItem = potentialHitTestTarget as HeaderTreeViewItem;
            else
                _skipFirst = false;


            if (_nextItem != null && (_nextItem.HasItems))
                return HitTestFilterBehavior.Stop;
            return HitTestFilterBehavior.ContinueSkipSelf;
        }
    }

    internal struct VisibleItem
    {
        public HeaderTreeViewItem Item;
        public double HeaderHeight;
    }
}
