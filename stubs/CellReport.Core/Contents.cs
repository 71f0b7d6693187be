/*
 * A replacement of the report model library, written for this editor: the contents a cell holds
 * (text, number, date, bar code, image, action and a collection of them) with their params.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;

namespace CellReport.Core.Contents
{
    public enum BarCodeType
    {
        Code128
    }

    public enum ActionType
    {
        File
    }

    public abstract class BaseContent
    {
        private readonly List<Param> _params = new List<Param>();
        private string _styleID;

        protected BaseContent(CellManager manager)
        {
            Manager = manager;
        }

        internal CellManager Manager { get; }

        public string StyleID
        {
            get => _styleID;
            set
            {
                _styleID = value;
                Changed();
            }
        }

        protected void Changed([CallerMemberName] string name = null)
        {
            Manager?.RaiseChanged(this, name);
        }

        /// <summary>
        /// Стиль контента; у контента без стиля null
        /// </summary>
        public virtual BaseStyle GetStyle() => null;

        public IEnumerable<Param> GetParams() => _params.ToList();

        public void AddParam(Param param)
        {
            _params.Add(param);
            Changed(nameof(AddParam));
        }

        public void RemoveParam(Param param)
        {
            _params.Remove(param);
            Changed(nameof(RemoveParam));
        }

        public object GetParamValueByTarget(string target) => _params.FirstOrDefault(p => p.Target == target)?.Value;

        public virtual void ReplaceExpressionId(string oldId, string newId)
        {
            foreach (var param in _params.Where(p => p.ExpressionID == oldId))
                param.ExpressionID = newId;
        }

        protected virtual void Write(XElement element)
        {
        }

        protected virtual void Read(XElement element)
        {
        }

        public XElement Serialize()
        {
            var element = new XElement(GetType().Name);
            element.SetAttributeValue("Style", StyleID);
            Write(element);
            element.Add(_params.Select(p => p.Serialize()));
            return element;
        }

        public BaseContent Clone(CellManager manager) => ParseContent(manager, Serialize());

        /// <summary>
        /// Контент внутри элемента Cell или null
        /// </summary>
        public static BaseContent Parse(CellManager manager, XElement cellElement)
        {
            var element = cellElement.Elements().FirstOrDefault();
            return element == null ? null : ParseContent(manager, element);
        }

        /// <summary>
        /// Контент по самому его элементу; неизвестный элемент даёт null
        /// </summary>
        public static BaseContent ParseContent(CellManager manager, XElement element)
        {
            BaseContent content;
            switch (element.Name.LocalName)
            {
                case nameof(TextContent):
                    content = new TextContent(manager);
                    break;
                case nameof(DecimalContent):
                    content = new DecimalContent(manager);
                    break;
                case nameof(DateTimeContent):
                    content = new DateTimeContent(manager);
                    break;
                case nameof(BarCodeContent):
                    content = new BarCodeContent(manager, BarCodeType.Code128);
                    break;
                case nameof(ImageContent):
                    content = new ImageContent(manager);
                    break;
                case nameof(ActionContent):
                    content = new ActionContent(manager);
                    break;
                case nameof(CollectionContent):
                    content = new CollectionContent(manager, 2);
                    break;
                default:
                    return null;
            }
            content._styleID = (string)element.Attribute("Style");
            content.Read(element);
            content._params.AddRange(element.Elements("Param").Select(p => Param.Parse(manager, content, p)));
            return content;
        }
    }

    public abstract class TextBasedContent : BaseContent
    {
        protected TextBasedContent(CellManager manager) : base(manager)
        {
        }

        public static TextContentStyle DefaultStyle { get; } = new TextContentStyle(HorizontalAlignment.Left, VerticalAlignment.Top,
            new FontInfo("Arial", 10, FontStyle.Regular), "Black");

        protected virtual TextContentStyle Default => DefaultStyle;

        /// <summary>
        /// Стиль точно того же типа, что у стиля по умолчанию, с StyleID, иначе стиль по умолчанию
        /// </summary>
        public override BaseStyle GetStyle() => Manager?.FindStyle(Default.GetType(), StyleID) ?? Default;
    }

    public class TextContent : TextBasedContent
    {
        private string _text;
        private bool _autoSizeFont;

        public TextContent(CellManager manager) : base(manager)
        {
        }

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                Changed();
            }
        }

        public bool AutoSizeFont
        {
            get => _autoSizeFont;
            set
            {
                _autoSizeFont = value;
                Changed();
            }
        }

        protected override void Write(XElement element)
        {
            element.SetAttributeValue("Text", Text);
            element.SetAttributeValue("AutoSizeFont", AutoSizeFont ? (object)true : null);
        }

        protected override void Read(XElement element)
        {
            _text = (string)element.Attribute("Text");
            _autoSizeFont = (bool?)element.Attribute("AutoSizeFont") ?? false;
        }
    }

    public class DecimalContent : TextBasedContent
    {
        private decimal _value;

        public DecimalContent(CellManager manager) : base(manager)
        {
        }

        public new static DecimalContentStyle DefaultStyle { get; } = new DecimalContentStyle(HorizontalAlignment.Right, VerticalAlignment.Top,
            new FontInfo("Arial", 10, FontStyle.Regular), "Black", "Red", 0, "#,##0.00");

        protected override TextContentStyle Default => DefaultStyle;

        public decimal Value
        {
            get => _value;
            set
            {
                _value = value;
                Changed();
            }
        }

        protected override void Write(XElement element) => element.SetAttributeValue("Value", Value);

        protected override void Read(XElement element) => _value = (decimal?)element.Attribute("Value") ?? 0;
    }

    public class DateTimeContent : TextBasedContent
    {
        private DateTime _value;

        public DateTimeContent(CellManager manager) : base(manager)
        {
        }

        public new static DateTimeContentStyle DefaultStyle { get; } = new DateTimeContentStyle(HorizontalAlignment.Left, VerticalAlignment.Top,
            new FontInfo("Arial", 10, FontStyle.Regular), "Black", 0, "dd.MM.yyyy");

        protected override TextContentStyle Default => DefaultStyle;

        public DateTime Value
        {
            get => _value;
            set
            {
                _value = value;
                Changed();
            }
        }

        protected override void Write(XElement element) =>
            element.SetAttributeValue("Value", XmlConvert.ToString(Value, XmlDateTimeSerializationMode.RoundtripKind));

        protected override void Read(XElement element)
        {
            var value = (string)element.Attribute("Value");
            _value = value == null ? default : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.RoundtripKind);
        }
    }

    public class BarCodeContent : BaseContent
    {
        public BarCodeContent(CellManager manager, BarCodeType type) : base(manager)
        {
            Type = type;
        }

        public BarCodeType Type { get; private set; }

        protected override void Write(XElement element) => element.SetAttributeValue("Type", Type);

        protected override void Read(XElement element) => Type = Enum.Parse<BarCodeType>((string)element.Attribute("Type") ?? nameof(BarCodeType.Code128));
    }

    public class ImageContent : BaseContent
    {
        public ImageContent(CellManager manager) : base(manager)
        {
        }
    }

    public class ActionContent : BaseContent
    {
        private ActionType _type;

        public ActionContent(CellManager manager) : base(manager)
        {
        }

        public ActionType Type
        {
            get => _type;
            set
            {
                _type = value;
                Changed();
            }
        }

        protected override void Write(XElement element) => element.SetAttributeValue("Type", Type);

        protected override void Read(XElement element) => _type = Enum.Parse<ActionType>((string)element.Attribute("Type") ?? nameof(ActionType.File));
    }

    public class CollectionContent : BaseContent
    {
        private readonly List<BaseContent> _contents;

        public CollectionContent(CellManager manager, int capacity) : base(manager)
        {
            _contents = new List<BaseContent>(capacity);
        }

        public void Add(BaseContent content)
        {
            _contents.Add(content);
            Changed(nameof(Add));
        }

        public IEnumerable<BaseContent> GetContents() => _contents.ToList();

        public override void ReplaceExpressionId(string oldId, string newId)
        {
            foreach (var content in _contents)
                content.ReplaceExpressionId(oldId, newId);
        }

        protected override void Write(XElement element) => element.Add(_contents.Select(c => c.Serialize()));

        protected override void Read(XElement element) =>
            _contents.AddRange(element.Elements().Where(e => e.Name != "Param").Select(e => ParseContent(Manager, e)).Where(c => c != null));
    }
}
