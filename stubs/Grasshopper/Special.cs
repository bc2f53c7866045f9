// Stand-in for the visual programming editor (Grasshopper): the special objects (slider, toggle, value list, panel, button, colour swatch, MD slider).
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Special
{
    /// <summary>Each special object is a param whose data, when nothing is wired in, is its own value.</summary>
    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_SliderBase Slider { get; } = new();
        public bool IsExpression { get; set; }
        public override void CreateAttributes() => Attributes = new GH_NumberSliderAttributes(this);
        internal override void Local(GH_Structure<GH_Number> data) => data.Append(new GH_Number((double)Slider.Value));

        public bool SetSliderValue(decimal value)
        {
            Slider.Value = Math.Max(Slider.Minimum, Math.Min(Slider.Maximum, Math.Round(value, Slider.DecimalPlaces)));
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            var s = Slider;
            writer.SetString("Slider", string.Join(";", new object[] { s.Minimum, s.Maximum, s.Value, s.SnapDistance, s.DecimalPlaces, (int)s.Type, IsExpression }.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var v = reader.GetString("Slider").Split(';');
            Slider.Minimum = decimal.Parse(v[0], CultureInfo.InvariantCulture);
            Slider.Maximum = decimal.Parse(v[1], CultureInfo.InvariantCulture);
            Slider.Value = decimal.Parse(v[2], CultureInfo.InvariantCulture);
            Slider.SnapDistance = decimal.Parse(v[3], CultureInfo.InvariantCulture);
            Slider.DecimalPlaces = int.Parse(v[4]);
            Slider.Type = (GH_SliderAccuracy)int.Parse(v[5]);
            IsExpression = bool.Parse(v[6]);
            return true;
        }
    }

    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public bool Value { get; set; }
        public override void CreateAttributes() => Attributes = new GH_BooleanToggleAttributes(this);
        internal override void Local(GH_Structure<GH_Boolean> data) => data.Append(new GH_Boolean(Value));
        public override bool Write(GH_IWriter writer) { writer.SetBoolean("ToggleValue", Value); return base.Write(writer); }
        public override bool Read(GH_IReader reader) { Value = reader.GetBoolean("ToggleValue"); return base.Read(reader); }
    }

    public enum GH_ValueListMode { DropDown, CheckList, Sequence, Cycle }

    public class GH_ValueListItem(string name, string expression)
    {
        public string Name { get; } = name;
        public string Expression { get; } = expression;
        public bool Selected { get; set; }

        /// <summary>The expression evaluated as a literal: a Boolean, a number, a quoted text, or else the text itself.</summary>
        public IGH_Goo Value
        {
            get
            {
                // An expression such as 2*3 parses as neither a Boolean nor a number and has no
                // quotes, so this stub hands back the text "2*3"; Grasshopper instead evaluates
                // the expression and would give the number 6.
                var text = Expression.Trim();
                if (bool.TryParse(text, out var b)) return new GH_Boolean(b);
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new GH_Number(d);
                return new GH_String(text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text);
            }
        }
    }

    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public List<GH_ValueListItem> ListItems { get; } = new();
        public GH_ValueListMode ListMode { get; set; }
        public override void CreateAttributes() => Attributes = new GH_ValueListAttributes(this);

        internal override void Local(GH_Structure<IGH_Goo> data)
        {
            foreach (var item in ListItems.Where(i => i.Selected).Take(ListMode == GH_ValueListMode.CheckList ? int.MaxValue : 1)) data.Append(item.Value);
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("ListMode", (int)ListMode);
            for (int i = 0; i < ListItems.Count; i++)
            {
                var chunk = writer.CreateChunk("ListItem", i);
                chunk.SetString("Name", ListItems[i].Name);
                chunk.SetString("Expression", ListItems[i].Expression);
                chunk.SetBoolean("Selected", ListItems[i].Selected);
            }
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            ListMode = (GH_ValueListMode)reader.GetInt32("ListMode");
            ListItems.Clear();
            for (int i = 0; reader.FindChunk("ListItem", i) is { } chunk; i++)
                ListItems.Add(new GH_ValueListItem(chunk.GetString("Name"), chunk.GetString("Expression")) { Selected = chunk.GetBoolean("Selected") });
            return true;
        }
    }

    public enum GH_MDSliderMode { XYZ }

    /// <summary>Value is the normalized point (0 to 1 on each axis); X, Y and Z are the point within the intervals.</summary>
    public class GH_MultiDimensionalSlider : GH_Param<IGH_Goo>
    {
        public GH_MDSliderMode SliderMode { get; }
        public Interval XInterval { get; set; } = new(0, 1);
        public Interval YInterval { get; set; } = new(0, 1);
        public Interval ZInterval { get; set; } = new(0, 1);
        public Point3d Value { get; set; }
        public double X => XInterval.T0 + Value.X * (XInterval.T1 - XInterval.T0);
        public double Y => YInterval.T0 + Value.Y * (YInterval.T1 - YInterval.T0);
        public double Z => ZInterval.T0 + Value.Z * (ZInterval.T1 - ZInterval.T0);
        public override void CreateAttributes() => Attributes = new GH_MultiDimensionalSliderAttributes(this);
        internal override void Local(GH_Structure<IGH_Goo> data) => data.Append(new GH_ObjectWrapper(new Point3d(X, Y, Z)));

        public override bool Write(GH_IWriter writer)
        {
            var v = new[] { XInterval.T0, XInterval.T1, YInterval.T0, YInterval.T1, ZInterval.T0, ZInterval.T1, Value.X, Value.Y, Value.Z };
            writer.SetString("MDSlider", string.Join(";", v.Select(d => d.ToString("R", CultureInfo.InvariantCulture))));
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var v = reader.GetString("MDSlider").Split(';').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            XInterval = new(v[0], v[1]);
            YInterval = new(v[2], v[3]);
            ZInterval = new(v[4], v[5]);
            Value = new(v[6], v[7], v[8]);
            return true;
        }
    }

    public class GH_ColourSwatch : GH_Param<GH_Colour>
    {
        public Color SwatchColour { get; set; } = Color.Black;
        public override void CreateAttributes() => Attributes = new GH_ColourSwatchAttributes(this);
        internal override void Local(GH_Structure<GH_Colour> data) => data.Append(new GH_Colour(SwatchColour));
        public override bool Write(GH_IWriter writer) { writer.SetInt32("SwatchColour", SwatchColour.ToArgb()); return base.Write(writer); }
        public override bool Read(GH_IReader reader) { SwatchColour = Color.FromArgb(reader.GetInt32("SwatchColour")); return base.Read(reader); }
    }

    public class GH_ButtonObject : GH_Param<GH_Boolean>
    {
        public bool ButtonDown { get; set; }
        public override void CreateAttributes() => Attributes = new GH_ButtonObjectAttributes(this);
        internal override void Local(GH_Structure<GH_Boolean> data) => data.Append(new GH_Boolean(ButtonDown));
    }

    public class GH_PanelProperties
    {
        public bool SpecialCodes { get; set; }
        public bool Multiline { get; set; } = true;
        public bool StreamContents { get; set; }
    }

    public class GH_Panel : GH_Param<IGH_Goo>
    {
        public string UserText { get; set; } = "";
        public GH_PanelProperties Properties { get; } = new();
        public override void CreateAttributes() => Attributes = new GH_PanelAttributes(this);
        internal override void Local(GH_Structure<IGH_Goo> data) => data.Append(new GH_String(UserText));

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("UserText", UserText);
            writer.SetBoolean("SpecialCodes", Properties.SpecialCodes);
            writer.SetBoolean("Multiline", Properties.Multiline);
            writer.SetBoolean("StreamContents", Properties.StreamContents);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            UserText = reader.GetString("UserText");
            Properties.SpecialCodes = reader.GetBoolean("SpecialCodes");
            Properties.Multiline = reader.GetBoolean("Multiline");
            Properties.StreamContents = reader.GetBoolean("StreamContents");
            return base.Read(reader);
        }
    }

    public class GH_NumberSliderAttributes(GH_NumberSlider owner) : GH_Attributes<GH_NumberSlider>(owner);
    public class GH_BooleanToggleAttributes(GH_BooleanToggle owner) : GH_Attributes<GH_BooleanToggle>(owner);
    public class GH_ValueListAttributes(GH_ValueList owner) : GH_Attributes<GH_ValueList>(owner);
    public class GH_MultiDimensionalSliderAttributes(GH_MultiDimensionalSlider owner) : GH_Attributes<GH_MultiDimensionalSlider>(owner);
    public class GH_ColourSwatchAttributes(GH_ColourSwatch owner) : GH_Attributes<GH_ColourSwatch>(owner);
    public class GH_ButtonObjectAttributes(GH_ButtonObject owner) : GH_Attributes<GH_ButtonObject>(owner);
    public class GH_PanelAttributes(GH_Panel owner) : GH_Attributes<GH_Panel>(owner);
}
