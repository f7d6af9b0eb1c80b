/*
 * Two WPF template selectors look up a DataTemplate in the application resources using a key built
 * from the bound item. Both return null when the item is null or the container is not a
 * FrameworkElement.
 */
using System.Windows.Controls;
using System.Windows;

namespace RenbeVel
{
    public class RenbeVelDataTemplateSelector : DataTemplateSelector
    {
        public string ViewType { get; set; }

        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            if (container is FrameworkElement && item != null)
            {
                // An item of type Foo with ViewType "Main" gives the key "Foo_Main"; a missing key
                // yields null.
                var templateName = item.GetType().Name + "_" + this.ViewType;
                return Application.Current.Resources[templateName] as DataTemplate;
            }
            return null;
        }
    }

    public class DisplayDataTemplateSelector : DataTemplateSelector
    {
        public string ViewType { get; set; }

        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            if (container is FrameworkElement && item != null)
            {
                var datasetModel = item as SpectralRadarModels.IDatasetModel;
                // The key is the first entry of the model's DataTemplateDisplay, and ViewType
                // plays no part here.
                return Application.Current.Resources[datasetModel.DataTemplateDisplay[0]] as DataTemplate;
            }
            return null;
        }
    }
}
