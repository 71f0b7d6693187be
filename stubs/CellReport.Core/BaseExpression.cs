/*
 * A replacement of the report model library, written for this editor: an expression a param takes
 * its value from. It keeps its own XML, so it is written back as it was read.
 */
using System.Xml.Linq;

namespace CellReport.Core.Expressions
{
    public class BaseExpression
    {
        private readonly XElement _element;

        protected BaseExpression(XElement element)
        {
            _element = new XElement(element);
        }

        public string ID
        {
            get => (string)_element.Attribute("ID");
            set => _element.SetAttributeValue("ID", value);
        }

        public XElement Serialize() => new XElement(_element);

        public static BaseExpression Parse(XElement element) => new BaseExpression(element);
    }
}
