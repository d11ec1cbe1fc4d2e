using System;
using System.Windows;
using System.Windows.Markup;

namespace FenraNor.Extensions
{
    /// <summary>
    /// Hands out the resource named ResourceName, looked up as a StaticResource from where the
    /// extension is used. ConnectionsMenu gives each menu item its icon this way; the icons are
    /// x:Shared="False", so every item gets its own copy.
    /// </summary>
    public class UserControlExtension : MarkupExtension
    {
        public string ResourceName { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new StaticResourceExtension(ResourceName).ProvideValue(serviceProvider);
        }
    }
}
