/*
 * Returns the Description attribute text of a DataDefinition value, found through the field named
 * by ToString(). If there is no such attribute, it returns ToString().
 */
using System.ComponentModel;

namespace FenraNor.Windows
{
    public static class DataDefinitionExtensions
    {
        public static string GetDescription(this DataDefinition definition)
        {
            DescriptionAttribute[] attributes = (DescriptionAttribute[])definition.GetType()
                .GetField(definition.ToString())!
                .GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes == null || attributes.Length == 0)
                return definition.ToString();

            return attributes[0].Description;
        }
    }
}
