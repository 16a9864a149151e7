/*
 * Chooses a data template for a HeaderTreeViewItem by its Depth, 0 to 4, and also assigns it to
 * the container's HeaderTemplate, so the header uses the template the selector returns. Containers
 * of other types and depths above 4 get null and keep their HeaderTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using Custom.HeaderTreeView;

namespace SytaVel.Util.TemplateSelectors
{
    public class HeaderTreeTemplateSelector : DataTemplateSelector
    {
        public DataTemplate Depth0Template { get; set; }
        public DataTemplate Depth1Template { get; set; }
        public DataTemplate Depth2Template { get; set; }
        public DataTemplate Depth3Template { get; set; }
        public DataTemplate Depth4Template { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as HeaderTreeViewItem;

            if (element == null)
                return null;

            DataTemplate result;
            switch (element.Depth)
            {
                case 0:
                    result = Depth0Template;
                    break;
                case 1:
                    result = Depth1Template;
                    break;
                case 2:
                    result = Depth2Template;
                    break;
                case 3:
                    result = Depth3Template;
                    break;
                case 4:
                    result = Depth4Template;
                    break;
                default:
                    return null;
            }

            // Assigned even when the chosen DepthNTemplate is null, which clears any header
            // template the container had.
            element.HeaderTemplate = result;

            return result;
        }
    }
}
