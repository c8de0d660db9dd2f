// Replacement for AssetsTools.NET's ValueBuilder, written from the callers: default values made from templates.
using System.Linq;

namespace AssetsTools.NET.Extra
{
    public static class ValueBuilder
    {
        public static AssetTypeValueField DefaultValueFieldFromTemplate(AssetTypeTemplateField template)
        {
            var value = new AssetTypeValueField { TemplateField = template };
            if (template.IsArray)
            {
                if (template.IsByteArray) value.Value = new byte[0];
            }
            else if (template.Kind == AssetValueType.String || template.Kind == AssetValueType.ByteArray)
            {
                value.Value = new byte[0];
            }
            else if (template.Kind != AssetValueType.None)
            {
                // Zero of the template's own type.
                value.AsLong = 0;
            }
            else
            {
                value.Children = template.Children.Select(DefaultValueFieldFromTemplate).ToList();
            }
            return value;
        }

        // A new element for the given array field (its template's "data" child).
        public static AssetTypeValueField DefaultValueFieldFromArrayTemplate(AssetTypeValueField array)
        {
            return DefaultValueFieldFromTemplate(array.TemplateField.Children[1]);
        }
    }
}
