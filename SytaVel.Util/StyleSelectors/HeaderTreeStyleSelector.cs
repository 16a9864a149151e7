/*
 * Chooses a style for a HeaderTreeViewItem by its Depth: depths 0 to 4 return the matching
 * DepthNStyle, null if unset, while deeper items and containers of other types get the base
 * selector's result.
 */
using System.Windows;
using System.Windows.Controls;
using Custom.HeaderTreeView;

namespace SytaVel.Util.StyleSelectors
{
    public class HeaderTreeStyleSelector : StyleSelector
    {
        public Style Depth0Style { get; set; }
        public Style Depth1Style { get; set; }
        public Style Depth2Style { get; set; }
        public Style Depth3Style { get; set; }
        public Style Depth4Style { get; set; }

        /// <summary>
        /// Depth is read from the container, not the item, so the same data object can get
        /// different styles at different levels.
        /// </summary>
        public override Style SelectStyle(object item, DependencyObject container)
        {
            var element = container as HeaderTreeViewItem;

            if (element == null)
                return base.SelectStyle(item, container);

            switch (element.Depth)
            {
                case 0:
                    return Depth0Style;
                case 1:
                    return Depth1Style;
                case 2:
                    return Depth2Style;
                case 3:
                    return Depth3Style;
                case 4:
                    return Depth4Style;
                default:
                    return base.SelectStyle(item, container);
            }
        }
    }
}
