/*
 * Copies, cuts and pastes report cells or cell content through the WPF clipboard as an XML string,
 * stored under a data format named after this class's full type name. Copy, Cut and CopyContent
 * each build a fresh instance whose Serialize writes the chosen data into a Data element. While
 * doing so it gathers the styles, expressions and resource-backed images the data refers to, then
 * appends them as Styles, Expressions and Resources sections. Paste reverses this: LoadContentInfo
 * registers those sections with the current cell manager and records any expression IDs the
 * manager changed. Only then are cells or content parsed, so their expression references can be
 * rewritten through that map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using CellReport.Presenters.Wpf;
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Core.Expressions;
using CellReport.Editor.ViewModel;

namespace CellReport.Editor
{
    public class CopyManager
    {
        /// <summary>
        /// Styles referenced by the data being serialized, kept unique by runtime type plus ID;
        /// recreated at the start of each Serialize(object) call.
        /// </summary>
        private List<BaseStyle> _styles;
        /// <summary>
        /// Expressions referenced by content parameters, kept unique by runtime type plus ID, like
        /// the styles.
        /// </summary>
        private List<BaseExpression> _expressions;
        /// <summary>
        /// Resource name mapped to its bytes as Base64, collected only for image content whose Uri
        /// starts with "resource" (case-insensitive).
        /// </summary>
        private Dictionary<string, string> _resources;
        /// <summary>
        /// Old expression ID to new ID, filled only by LoadContentInfo; ReplaceContentExpressionIds
        /// iterates it, so deserializing before LoadContentInfo has run throws on the null
        /// dictionary.
        /// </summary>
        private Dictionary<string, string> _exprIds;

        /// <summary>
        /// Picks the shape by runtime type: Cell[][] for a selection, Cell for one cell,
        /// BaseContent for content alone; any other value, including null, leaves Data empty, and
        /// Paste then stops after registering the side sections.
        /// </summary>
        private string Serialize(object data)
        {
            _styles = new List<BaseStyle>();
            _expressions = new List<BaseExpression>();
            _resources = new Dictionary<string, string>();

            XDocument doc = new XDocument(new XElement("CopyData"));
            XElement root = new XElement("Data");
            if(data is Cell[][])
            {
                Serialize(root, (Cell[][])data);
            }
            else if(data is Cell)
            {
                Serialize(root, (Cell)data);
            }
            else if(data is BaseContent)
            {
                Serialize(root, (BaseContent)data);
            }

            // The side sections are built after Data because the lists are filled only while Data
            // is being written.
            XElement styles = new XElement("Styles");
            foreach(BaseStyle style in _styles)
            {
                styles.Add(style.Serialize());
            }

            XElement expressions = new XElement("Expressions");
            foreach(BaseExpression expr in _expressions)
            {
                expressions.Add(expr.Serialize());
            }

            XElement resources = new XElement("Resources");
            foreach(KeyValuePair<string, string> kvp in _resources)
            {
                resources.Add(new XElement("Resource", new XAttribute("Name", kvp.Key), kvp.Value));
            }

            doc.Root.Add(root, styles, expressions, resources);
            return doc.ToString();
        }

        /// <summary>
        /// Writes one Row per array row and one child per entry, so column positions survive the
        /// round trip even where entries are null.
        /// </summary>
        private void Serialize(XElement root, Cell[][] cells)
        {
            XElement table = new XElement("Table");

            for(int i = 0; i < cells.Length; i++)
            {
                XElement row = new XElement("Row");
                table.Add(row);

                for(int j = 0; j < cells[i].Length; j++)
                {
                    Serialize(row, cells[i][j]);
                }
            }

            root.Add(table);
        }
        
        private void Serialize(XElement root, Cell cell)
        {
            if (cell == null)
            {
                // A placeholder keeps the slot; DeserializeCell turns it back into null.
                root.Add(new XElement("EmptyCell"));
                return;
            }

            root.Add(cell.Serialize(-1));
            if(!String.IsNullOrEmpty(cell.StyleID))
            {
                CellStyle style = cell.Style;
                // All on an empty list is true, so the first style is always kept; two styles
                // sharing an ID but of different types are both kept.
                if(_styles.All(x => x.GetType() != style.GetType() || x.ID != style.ID))
                {
                    _styles.Add(style);
                }
            }

            if(cell.Content != null)
            {
                SaveContentInfo(cell.Content);
            }
        }

        private void Serialize(XElement root, BaseContent content)
        {
            root.Add(content.Serialize());
            SaveContentInfo(content);
        }

        /// <summary>
        /// Collection content is only a container here: its children are walked recursively and the
        /// collection's own style and params are not collected.
        /// </summary>
        private void SaveContentInfo(BaseContent content)
        {
            if(content is CollectionContent)
            {
                foreach(BaseContent cont in ((CollectionContent)content).GetContents())
                {
                    SaveContentInfo(cont);
                }

                return;
            }

            if(!String.IsNullOrEmpty(content.StyleID))
            {
                BaseStyle style = content.GetStyle();
                if(_styles.All(x => x.GetType() != style.GetType() || x.ID != style.ID))
                {
                    _styles.Add(style);
                }
            }

            // Params without an expression ID add nothing.
            foreach(Param param in content.GetParams())
            {
                BaseExpression expr;
                if (!String.IsNullOrEmpty(param.ExpressionID))
                {
                    expr = param.Expression;
                    if (_expressions.All(x => x.GetType() != expr.GetType() || x.ID != expr.ID))
                    {
                        _expressions.Add(expr);
                    }
                }
            }

            if(content is ImageContent)
            {
                string uri = content.GetParamValueByTarget("Uri") as string;
                if(String.IsNullOrEmpty(uri))
                {
                    return;
                }

                if(!uri.ToUpper().StartsWith("RESOURCE"))
                {
                    return;
                }

                string resName = uri.Substring(uri.IndexOf("://") + 3);
                // Several images using the same resource store its bytes once.
                if(_resources.ContainsKey(resName))
                {
                    return;
                }

                byte[] res = EditorModel.State.Manager.GetResource(resName);
                // Resources the manager returns as null or empty are not stored, so a paste cannot
                // recreate them.
                if(res == null || res.Length == 0)
                {
                    return;
                }

                _resources.Add(resName, Convert.ToBase64String(res));
            }
        }

        /// <summary>
        /// Rebuilds a jagged array with one inner array per Row, sized by that row's children,
        /// which include both Cell and EmptyCell elements.
        /// </summary>
        private Cell[][] DeserializeCells(XElement element)
        {
            List<XElement> rows = element.Elements("Row").ToList();
            Cell[][] cells = new Cell[rows.Count][];

            for(int i = 0; i < rows.Count; i++)
            {
                List<XElement> cellXmls = rows[i].Elements().ToList();
                cells[i] = new Cell[cellXmls.Count];
                for(int j = 0; j < cellXmls.Count; j++)
                {
                    cells[i][j] = DeserializeCell(cellXmls[j]);
                }
            }

            return cells;
        }

        private Cell DeserializeCell(XElement element)
        {
            if(element.Name == "EmptyCell")
            {
                return null;
            }

            // The cell and its content are both parsed from the same element.
            Cell cell = Cell.Parse(EditorModel.State.Manager, element);
            cell.Content = BaseContent.Parse(EditorModel.State.Manager, element);

            // Rewriting runs after parsing so the content points at the IDs the manager assigned
            // during LoadContentInfo.
            ReplaceContentExpressionIds(cell.Content);
            return cell;
        }

        private BaseContent DeserializeContent(XElement element)
        {
            BaseContent content = BaseContent.ParseContent(EditorModel.State.Manager, element);
            ReplaceContentExpressionIds(content);
            return content;
        }

        /// <summary>
        /// Must run before any deserialization. Each section is read with Element, so XML lacking
        /// Styles, Expressions or Resources throws; Serialize always writes all three.
        /// </summary>
        private void LoadContentInfo(XElement root)
        {
            CellManager manager = EditorModel.State.Manager;

            XElement styles = root.Element("Styles");
            foreach(XElement elem in styles.Elements())
            {
                BaseStyle style = BaseStyle.Parse(elem);
                manager.ReplaceStyle(style);
            }

            _exprIds = new Dictionary<string, string>();
            XElement expressions = root.Element("Expressions");
            foreach(XElement elem in expressions.Elements())
            {
                BaseExpression expr = BaseExpression.Parse(elem);
                string oldId = expr.ID;
                // ReplaceExpression may give the expression a new ID, which is read back from
                // expr.ID.
                manager.ReplaceExpression(expr);
                if(expr.ID != oldId)
                {
                    // Example: an expression saved as "E1" that the manager renames to "E5"
                    // records E1 to E5; unchanged IDs are not recorded. A repeated old ID would
                    // make Add throw.
                    _exprIds.Add(oldId, expr.ID);
                }
            }

            XElement resources = root.Element("Resources");
            foreach(XElement res in resources.Elements())
            {
                string name = res.Attribute("Name").Value;
                byte[] data = Convert.FromBase64String(res.Value);
                manager.AddResource(name, data);
            }
        }

        /// <summary>
        /// Applies every recorded rename to the content in turn; null content, such as a cell
        /// without content, is skipped.
        /// </summary>
        private void ReplaceContentExpressionIds(BaseContent content)
        {
            if(content == null)
            {
                return;
            }

            foreach(KeyValuePair<string, string> kvp in _exprIds)
            {
                content.ReplaceExpressionId(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Copies the selected rectangle, or the current cell alone when nothing is selected; an
        /// empty current cell serializes to an empty Data element.
        /// </summary>
        public static void Copy()
        {
            DisplayPresenter presenter = EditorModel.State.Presenter;
            string data = null;
            CopyManager manager = new CopyManager();

            if(presenter.HaveSelection())
            {
                CellLocation start = presenter.GetStartSelection();
                CellLocation end = presenter.GetEndSelection();

                // Example: selection from row 1, column 2 to row 3, column 4 gives a 3-by-3 array
                // indexed relative to the start.
                Cell[][] cells = new Cell[end.Row - start.Row + 1][];
                Dictionary<Cell, bool> copiedCells = new Dictionary<Cell, bool>();

                for(int i = start.Row; i <= end.Row; i++)
                {
                    cells[i - start.Row] = new Cell[end.Column - start.Column + 1];
                    for(int j = start.Column; j <= end.Column; j++)
                    {
                        Cell c = presenter.Manager.GetCell(i, j);
                        // A cell object returned for several positions is stored only at the first
                        // one met in row-major order; later positions stay null and become
                        // EmptyCell placeholders.
                        if(c != null && !copiedCells.ContainsKey(c))
                        {
                            cells[i - start.Row][j - start.Column] = c;
                            copiedCells.Add(c, true);
                        }
                    }
                }

                data = manager.Serialize(cells);
            }
            else
            {
                data = manager.Serialize(presenter.Manager.GetCell(presenter.CurrentCell));
            }

            Save(data);
        }

        /// <summary>
        /// Same capture as Copy, followed by deletion of the copied cells.
        /// </summary>
        public static void Cut()
        {
            DisplayPresenter presenter = EditorModel.State.Presenter;
            string data = null;
            CopyManager manager = new CopyManager();

            if (presenter.HaveSelection())
            {
                CellLocation start = presenter.GetStartSelection();
                CellLocation end = presenter.GetEndSelection();

                Cell[][] cells = new Cell[end.Row - start.Row + 1][];
                Dictionary<Cell, bool> copiedCells = new Dictionary<Cell, bool>();

                for (int i = start.Row; i <= end.Row; i++)
                {
                    cells[i - start.Row] = new Cell[end.Column - start.Column + 1];
                    for (int j = start.Column; j <= end.Column; j++)
                    {
                        Cell c = presenter.Manager.GetCell(i, j);
                        if (c != null && !copiedCells.ContainsKey(c))
                        {
                            cells[i - start.Row][j - start.Column] = c;
                            copiedCells.Add(c, true);
                        }
                    }
                }

                // Serializing must come first: deleting before it would leave only empty positions
                // to copy.
                data = manager.Serialize(cells);

                for(int i = start.Row; i <= end.Row; i++)
                {
                    for(int j = start.Column; j <= end.Column; j++)
                    {
                        // Every position in the rectangle is deleted, including those left null in
                        // the array.
                        presenter.Manager.DeleteCell(i, j);
                    }
                }
            }
            else
            {
                data = manager.Serialize(presenter.Manager.GetCell(presenter.CurrentCell));
                presenter.Manager.DeleteCell(presenter.CurrentCell);
            }

            Save(data);
        }

        /// <summary>
        /// Copies only the current cell's content; when no cell is present, the clipboard is left
        /// as it was.
        /// </summary>
        public static void CopyContent()
        {
            DisplayPresenter presenter = EditorModel.State.Presenter;
            if(presenter.Manager.GetCell(presenter.CurrentCell) == null)
            {
                return;
            }

            CopyManager manager = new CopyManager();
            Save(manager.Serialize(presenter.Manager.GetCell(presenter.CurrentCell).Content));
        }

        /// <summary>
        /// Places pasted data by its root element: a Table is laid down from the current cell, a
        /// single Cell fills the selection or the current cell, and anything else is treated as
        /// content for the current cell.
        /// </summary>
        public static void Paste()
        {
            DisplayPresenter presenter = EditorModel.State.Presenter;
            string data = Load();

            if(String.IsNullOrEmpty(data))
            {
                return;
            }

            CopyManager manager = new CopyManager();
            XDocument doc = XDocument.Parse(data);
            // Side sections are registered before Data is parsed, so the expression ID map is
            // ready; they are registered even when Data turns out to be empty.
            manager.LoadContentInfo(doc.Root);

            XElement dataElem = doc.Root.Element("Data").Elements().FirstOrDefault();
            if(dataElem == null)
            {
                return;
            }

            if(dataElem.Name == "Table")
            {
                Cell[][] cells = manager.DeserializeCells(dataElem);
                for(int i = 0; i < cells.Length; i++)
                {
                    for(int j = 0; j < cells[i].Length; j++)
                    {
                        // Example: current cell at row 5, column 1 and a 2-row, 3-column table
                        // fill rows 5 to 6 and columns 1 to 3; null entries are passed on to
                        // CreateCell.
                        presenter.Manager.CreateCell(presenter.CurrentCell.Row + i, presenter.CurrentCell.Column + j, cells[i][j]);
                    }
                }
            }
            else if(dataElem.Name == "Cell")
            {
                Cell c = manager.DeserializeCell(dataElem);

                if(presenter.HaveSelection())
                {
                    CellLocation start = presenter.GetStartSelection();
                    CellLocation end = presenter.GetEndSelection();

                    for(int i = start.Row; i <= end.Row; i++)
                    {
                        for(int j = start.Column; j <= end.Column; j++)
                        {
                            // The same parsed Cell instance is passed for every selected position.
                            presenter.Manager.CreateCell(i, j, c);
                        }
                    }
                }
                else
                {
                    presenter.Manager.CreateCell(presenter.CurrentCell.Row, presenter.CurrentCell.Column, c);
                }
            }
            else
            {
                BaseContent content = manager.DeserializeContent(dataElem);
                if(presenter.Manager.GetCell(presenter.CurrentCell) == null)
                {
                    // Content needs a cell to live in, so an empty position gets one first.
                    presenter.Manager.CreateCell(presenter.CurrentCell);
                }

                // The content is cloned against the current manager before being assigned to the
                // cell.
                presenter.Manager.GetCell(presenter.CurrentCell).Content = content.Clone(presenter.Manager);
            }
        }

        private static void Save(string data)
        {
            // GetDataFormat registers the format name if it is new, so Save and Load agree on the
            // class's full type name.
            DataFormat format = DataFormats.GetDataFormat(typeof(CopyManager).FullName);
            var obj = new System.Windows.DataObject();
            obj.SetData(format.Name, data, false);
            // With copy set to true, the data stays on the clipboard after the application exits.
            Clipboard.SetDataObject(obj, true);
        }

        /// <summary>
        /// Returns null when the clipboard has no data under this format, such as when it holds
        /// text from another program.
        /// </summary>
        private static string Load()
        {
            IDataObject obj = Clipboard.GetDataObject();
            string name = typeof(CopyManager).FullName;
            if(obj.GetDataPresent(name))
            {
                return obj.GetData(name) as string;
            }

            return null;
        }

        /// <summary>
        /// Reads the clipboard on every access rather than caching the result.
        /// </summary>
        public static bool HasData
        {
            get { return !String.IsNullOrEmpty(Load()); }
        }
    }
}
