/*
 * A replacement of the report model library, written for this editor: saves and loads a template.
 * Default is the XML text without resources; Binary (the undo snapshots) is that XML with the
 * resources, gzipped; Package (.tcrp) is the same XML with the resources in a zip archive. Load
 * tells the three apart by their first bytes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using CellReport.Core.Contents;
using CellReport.Core.Expressions;

namespace CellReport.Core
{
    public enum TemplateType
    {
        Default,
        Binary,
        Package
    }

    public class CellTemplate
    {
        private const string PackageEntry = "Template.xml";

        public CellTemplate() : this(new CellManager())
        {
        }

        public CellTemplate(CellManager manager)
        {
            Manager = manager;
        }

        public CellManager Manager { get; private set; }

        public void Save(string fileName, TemplateType type)
        {
            using (var stream = File.Create(fileName))
                Save(stream, type);
        }

        public void Save(Stream stream, TemplateType type)
        {
            switch (type)
            {
                case TemplateType.Binary:
                    using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, true))
                        ToXml(true).Save(gzip);
                    break;
                case TemplateType.Package:
                    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                    using (var entry = zip.CreateEntry(PackageEntry).Open())
                        ToXml(true).Save(entry);
                    break;
                default:
                    ToXml(false).Save(stream);
                    break;
            }
        }

        public void Load(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
                Load(stream);
        }

        public void Load(Stream stream)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            var bytes = data.ToArray();
            data.Position = 0;
            if (bytes.Length > 1 && bytes[0] == 0x1F && bytes[1] == 0x8B)
            {
                using (var gzip = new GZipStream(data, CompressionMode.Decompress))
                    FromXml(XDocument.Load(gzip));
            }
            else if (bytes.Length > 1 && bytes[0] == 'P' && bytes[1] == 'K')
            {
                using (var zip = new ZipArchive(data, ZipArchiveMode.Read))
                using (var entry = zip.GetEntry(PackageEntry).Open())
                    FromXml(XDocument.Load(entry));
            }
            else
                FromXml(XDocument.Load(data));
        }

        public void LoadFromXml(string xml) => FromXml(XDocument.Parse(xml));

        private XDocument ToXml(bool withResources)
        {
            var root = new XElement("Template");
            root.SetAttributeValue("DocumentName", Manager.Properties.DocumentName);
            root.Add(new XElement("Columns", Enumerable.Range(0, Manager.ColumnsCount).Select(c =>
            {
                var column = new XElement("Column", new XAttribute("Index", c), new XAttribute("Width", Manager.GetColumnWidth(c)));
                column.SetAttributeValue("MarkerForShow", Manager.GetColumnMarkerForShow(c));
                column.SetAttributeValue("MarkerForHide", Manager.GetColumnMarkerForHide(c));
                return column;
            })));

            var autoFit = Manager.GetAutoFitRows().ToList();
            var cells = Manager.Cells.ToLookup(c => c.Location.Row);
            for (var r = 0; r < Manager.RowsCount; r++)
            {
                var row = new XElement("Row", new XAttribute("Index", r), new XAttribute("Height", Manager.GetRowHeight(r)));
                if (autoFit.Contains(r))
                    row.Add(new XAttribute("AutoFit", true));
                row.Add(cells[r].OrderBy(c => c.Location.Column).Select(c => c.Serialize(c.Location.Column)));
                root.Add(row);
            }

            root.Add(new XElement("Sections", Manager.GetSections().Select(s => s.Serialize())),
                new XElement("Styles", Manager.OwnStyles.Select(s => s.Serialize()),
                    Manager.ExternalStyles.Select(s => new XElement("ExternalStyle", new XAttribute("Uri", s.Uri)))),
                new XElement("Expressions", Manager.GetExpressions().Select(e => e.Serialize())));
            if (withResources)
                root.Add(new XElement("Resources", Manager.GetResourceNames().Select(n =>
                    new XElement("Resource", new XAttribute("Name", n), Convert.ToBase64String(Manager.GetResource(n))))));
            return new XDocument(root);
        }

        private void FromXml(XDocument document)
        {
            var root = document.Root;
            var manager = new CellManager(0, 0);
            manager.Properties.DocumentName = (string)root.Attribute("DocumentName");

            foreach (var column in root.Element("Columns")?.Elements("Column") ?? Enumerable.Empty<XElement>())
            {
                var index = (int)column.Attribute("Index");
                manager.SetColumnWidth(index, (float?)column.Attribute("Width") ?? manager.ColumnWidth);
                manager.SetColumnMarkerForShow(index, (string)column.Attribute("MarkerForShow"));
                manager.SetColumnMarkerForHide(index, (string)column.Attribute("MarkerForHide"));
            }

            var r = 0;
            foreach (var row in root.Elements("Row"))
            {
                r = (int?)row.Attribute("Index") ?? r;
                manager.SetRowHeight(r, (float?)row.Attribute("Height") ?? manager.RowHeight);
                manager.SetAutoFitRow(r, (bool?)row.Attribute("AutoFit") ?? false);
                foreach (var element in row.Elements("Cell"))
                {
                    var cell = Cell.Parse(manager, element);
                    cell.Place(new CellLocation(r, cell.Location.Column), cell.Span);
                    cell.Content = BaseContent.Parse(manager, element);
                    manager.PutCell(cell);
                }
                r++;
            }

            foreach (var section in root.Element("Sections")?.Elements() ?? Enumerable.Empty<XElement>())
                manager.AddSection(TemplateSection.Parse(section));
            foreach (var style in root.Element("Styles")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                if (style.Name == "ExternalStyle")
                    manager.AddExternalStyle(new ExternalStyle((string)style.Attribute("Uri")));
                else
                    manager.AddStyle(BaseStyle.Parse(style));
            }
            foreach (var expression in root.Element("Expressions")?.Elements() ?? Enumerable.Empty<XElement>())
                manager.ReplaceExpression(BaseExpression.Parse(expression));
            foreach (var resource in root.Element("Resources")?.Elements() ?? Enumerable.Empty<XElement>())
                manager.AddResource((string)resource.Attribute("Name"), Convert.FromBase64String(resource.Value));

            Manager = manager;
        }
    }
}
