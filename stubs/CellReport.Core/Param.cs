/*
 * A replacement of the report model library, written for this editor: a param of a content, which
 * sets one of its targets (its text, value or a style part) from a value or an expression.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using CellReport.Core.Contents;
using CellReport.Core.Expressions;

namespace CellReport.Core
{
    public class Param
    {
        private readonly CellManager _manager;
        private string _name;
        private string _target;
        private object _value;
        private string _format;
        private string _type;
        private string _expressionID;

        public Param(CellManager manager, BaseContent content)
        {
            _manager = manager;
            Content = content;
        }

        public BaseContent Content { get; }

        public string Name { get => _name; set => Set(ref _name, value); }

        public string Target { get => _target; set => Set(ref _target, value); }

        public object Value { get => _value; set => Set(ref _value, value); }

        public string Format { get => _format; set => Set(ref _format, value); }

        public string Type { get => _type; set => Set(ref _type, value); }

        public string ExpressionID { get => _expressionID; set => Set(ref _expressionID, value); }

        /// <summary>
        /// Выражение менеджера с ExpressionID параметра
        /// </summary>
        public BaseExpression Expression => _manager?.GetExpressions().FirstOrDefault(e => e.ID == ExpressionID);

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            // пока параметр не добавлен в контент (AddParam), его изменения не объявляются
            if (Content != null && Content.GetParams().Contains(this))
                _manager?.RaiseChanged(this, name);
        }

        internal XElement Serialize()
        {
            var element = new XElement("Param");
            element.SetAttributeValue("Name", Name);
            element.SetAttributeValue("Target", Target);
            element.SetAttributeValue("Value", Convert.ToString(Value, CultureInfo.InvariantCulture));
            element.SetAttributeValue("Format", Format);
            element.SetAttributeValue("Type", Type);
            element.SetAttributeValue("Expression", ExpressionID);
            return element;
        }

        internal static Param Parse(CellManager manager, BaseContent content, XElement element)
        {
            return new Param(manager, content)
            {
                _name = (string)element.Attribute("Name"),
                _target = (string)element.Attribute("Target"),
                _value = (string)element.Attribute("Value"),
                _format = (string)element.Attribute("Format"),
                _type = (string)element.Attribute("Type"),
                _expressionID = (string)element.Attribute("Expression")
            };
        }
    }
}
