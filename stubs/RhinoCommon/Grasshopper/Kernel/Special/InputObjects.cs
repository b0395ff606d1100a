// Stand-in for Grasshopper (the CAD host's API): input objects (slider, panel, toggle, button, swatch, value list).
using System;
using System.Drawing;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    /// <summary>A number slider: outputs its value.</summary>
    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        internal static readonly Guid TypeId = new Guid("5a9c3e71-0b2d-4f68-9d14-e6c8a2f57b03");

        public GH_NumberSlider()
            : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input")
        {
        }

        public GH_SliderBase Slider { get; } = new GH_SliderBase();

        public override Guid ComponentGuid => TypeId;

        public override string TypeName => "Number";

        private protected override bool TakesSources => false;

        private protected override void CollectOwnData(GH_Structure<GH_Number> target)
        {
            target.Append(new GH_Number((double)Slider.Value), new GH_Path(0));
        }
    }

    /// <summary>A panel: shows the data it receives and passes it on; without sources it outputs its text.</summary>
    public class GH_Panel : GH_Param<IGH_Goo>
    {
        internal static readonly Guid TypeId = new Guid("d21f6b84-7c3e-4a95-8b02-3f4e9a6c1d78");

        public GH_Panel()
            : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input")
        {
        }

        public string UserText { get; set; } = string.Empty;

        public override Guid ComponentGuid => TypeId;

        public override string TypeName => "Generic Data";

        private protected override void CollectOwnData(GH_Structure<IGH_Goo> target)
        {
            if (!string.IsNullOrEmpty(UserText)) target.Append(new GH_String(UserText), new GH_Path(0));
        }
    }

    /// <summary>A boolean toggle: outputs its value.</summary>
    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        internal static readonly Guid TypeId = new Guid("97e04d3a-5f1b-4c27-a6e9-2b8d0c4f6a15");

        public GH_BooleanToggle()
            : base("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input")
        {
        }

        public bool Value { get; set; }

        public override Guid ComponentGuid => TypeId;

        public override string TypeName => "Boolean";

        private protected override bool TakesSources => false;

        private protected override void CollectOwnData(GH_Structure<GH_Boolean> target)
        {
            target.Append(new GH_Boolean(Value), new GH_Path(0));
        }
    }

    /// <summary>A button: outputs true while pressed, false otherwise.</summary>
    public class GH_ButtonObject : GH_Param<GH_Boolean>
    {
        internal static readonly Guid TypeId = new Guid("1c6e8f25-a3b4-4d70-9f81-c5d2e7b03a49");

        public GH_ButtonObject()
            : base("Button", "Button", "Button object with two values", "Params", "Input")
        {
        }

        public bool ButtonDown { get; set; }

        public override Guid ComponentGuid => TypeId;

        public override string TypeName => "Boolean";

        private protected override bool TakesSources => false;

        private protected override void CollectOwnData(GH_Structure<GH_Boolean> target)
        {
            target.Append(new GH_Boolean(ButtonDown), new GH_Path(0));
        }
    }

    /// <summary>A colour swatch: outputs its colour.</summary>
    public class GH_ColourSwatch : GH_Param<GH_Colour>
    {
        internal static readonly Guid TypeId = new Guid("e8b37c06-4d9f-4e12-b5a3-8f6c1d2e9a70");

        public GH_ColourSwatch()
            : base("Colour Swatch", "Swatch", "Colour (palette) swatch", "Params", "Input")
        {
        }

        /// <summary>
        /// Internal in this stub, unlike Grasshopper, where SwatchColour is public and plug-in code
        /// can read or set the swatch's colour.
        /// </summary>
        internal Color SwatchColour { get; set; } = Color.Black;

        public override Guid ComponentGuid => TypeId;

        public override string TypeName => "Colour";

        private protected override bool TakesSources => false;

        private protected override void CollectOwnData(GH_Structure<GH_Colour> target)
        {
            target.Append(new GH_Colour(SwatchColour), new GH_Path(0));
        }
    }

    /// <summary>A value list. The stand-in keeps no list items, so it outputs nothing.</summary>
    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        /// <summary>
        /// Grasshopper's value list has ListItems and SelectedItems members and outputs the values
        /// of the selected items; this stub has neither member.
        /// </summary>
        internal static readonly Guid TypeId = new Guid("2f4a9d63-b8c1-4e05-97d6-a0e3c5b18f24");

        public GH_ValueList()
            : base("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input")
        {
        }

        public override Guid ComponentGuid => TypeId;

        public override string TypeName => "Generic Data";

        private protected override bool TakesSources => false;
    }
}
