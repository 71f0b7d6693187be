/*
 * Loads Schema.xsd from the test output folder into a compiled XmlSchemaSet, and validates XML
 * text against it. Each validation message is collected into a list, and an empty list means the
 * text is valid. Validate loads the schema again on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace CellReport.Editor.Tests
{
    /// <summary>
    /// The shipped Schema.xsd, loaded and used as XmlCodeCompleteHelper loads and uses it
    /// </summary>
    internal static class SchemaFile
    {
        public static XmlSchemaSet Load()
        {
            var schemas = new XmlSchemaSet();
            // The path is relative to AppContext.BaseDirectory, so Schema.xsd must be copied next
            // to the test assembly. The empty target namespace matches template elements written
            // with no namespace.
            schemas.Add("", XmlReader.Create(new StringReader(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.xsd")))));
            schemas.Compile();
            return schemas;
        }

        public static List<string> Validate(string text)
        {
            var errors = new List<string>();
            // Because a handler is passed, schema errors are added to the list instead of being
            // thrown. Text that is not well-formed XML still throws in XDocument.Parse.
            XDocument.Parse(text).Validate(Load(), (o, e) => errors.Add(e.Message));
            return errors;
        }
    }
}
