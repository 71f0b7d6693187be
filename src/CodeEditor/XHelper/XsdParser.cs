/*
 * Turns a compiled XML schema into a flat list of element paths for code completion. Each entry
 * knows its child elements and attributes and a key "//Root/Child/..." to find it by the path of
 * the elements open at the caret. The compiled content of a complex type already holds nested
 * sequences, choices, groups and the content of an extended base type; element references are
 * looked up among the global elements. An element that already appears RecursionDepth times above
 * itself on the path is listed with its attributes but not expanded again, so a recursive schema
 * stays finite and still offers completion at the depth a hand-written template nests it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;

namespace CellReport.Editor.CodeEditor.XHelper
{
    public class XsdAttributeInformation
    {
        public string Name { get; set; }
        /// <summary>
        /// Встроенный тип XSD: string, int, decimal, boolean ...
        /// </summary>
        public string DataType { get; set; }
    }

    public class XsdElementInformation
    {
        public string Name { get; set; }
        /// <summary>
        /// Имя типа элемента, пустая строка для анонимного типа
        /// </summary>
        public string DataType { get; set; }
        public bool IsRoot { get; set; }
        /// <summary>
        /// Путь вида "//Root/Child"
        /// </summary>
        public string XPathLikeKey { get; set; }
        public List<XsdElementInformation> Elements { get; } = new List<XsdElementInformation>();
        public List<XsdAttributeInformation> Attributes { get; } = new List<XsdAttributeInformation>();
    }

    public static class XsdParser
    {
        /// <summary>
        /// Сколько раз элемент раскрывается внутри самого себя (CollectionContent в CollectionContent)
        /// </summary>
        private const int RecursionDepth = 5;

        #region ========  Methods  ========

        public static List<XsdElementInformation> AnalyseSchema(XmlSchemaSet schemaSet)
        {
            var result = new List<XsdElementInformation>();
            foreach (XmlSchemaElement element in schemaSet.GlobalElements.Values)
            {
                AddElement(schemaSet, element, "/", new List<string>(), true, result);
            }
            return result;
        }

        private static XsdElementInformation AddElement(XmlSchemaSet schemaSet, XmlSchemaElement element, string parentKey,
            List<string> ancestors, bool isRoot, List<XsdElementInformation> result)
        {
            if (!element.RefName.IsEmpty && schemaSet.GlobalElements[element.RefName] is XmlSchemaElement global)
            {
                element = global;
            }
            var type = element.ElementSchemaType;
            var info = new XsdElementInformation
            {
                Name = element.QualifiedName.Name,
                DataType = type?.QualifiedName.Name ?? string.Empty,
                IsRoot = isRoot,
                XPathLikeKey = $"{parentKey}/{element.QualifiedName.Name}"
            };
            result.Add(info);

            if (type is XmlSchemaComplexType complexType)
            {
                foreach (XmlSchemaAttribute attribute in complexType.AttributeUses.Values)
                {
                    info.Attributes.Add(new XsdAttributeInformation
                    {
                        Name = attribute.QualifiedName.Name,
                        DataType = GetBuiltInTypeName(attribute.AttributeSchemaType)
                    });
                }

                if (ancestors.Count(a => a == info.Name) < RecursionDepth)
                {
                    ancestors.Add(info.Name);
                    foreach (var child in GetChildElements(complexType.ContentTypeParticle))
                    {
                        info.Elements.Add(AddElement(schemaSet, child, info.XPathLikeKey, ancestors, false, result));
                    }
                    ancestors.RemoveAt(ancestors.Count - 1);
                }
            }
            return info;
        }

        private static IEnumerable<XmlSchemaElement> GetChildElements(XmlSchemaParticle particle)
        {
            switch (particle)
            {
                case XmlSchemaElement element:
                    return new[] { element };
                case XmlSchemaGroupBase group:
                    return group.Items.OfType<XmlSchemaParticle>().SelectMany(GetChildElements);
                case XmlSchemaGroupRef groupRef:
                    return GetChildElements(groupRef.Particle);
                default:
                    return Enumerable.Empty<XmlSchemaElement>();
            }
        }

        private static string GetBuiltInTypeName(XmlSchemaType type)
        {
            // Derived and anonymous simple types are named after the built-in type they restrict.
            while (type != null && type.QualifiedName.Namespace != XmlSchema.Namespace && type.BaseXmlSchemaType != null)
            {
                type = type.BaseXmlSchemaType;
            }
            return type?.QualifiedName.Name ?? string.Empty;
        }

        #endregion
    }
}
