// Stands in for netDxf.Tables.Layer: a named layer of a DXF drawing with its colour.
namespace netDxf.Tables
{
    public class Layer
    {
        public Layer(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public AciColor Color { get; set; } = AciColor.FromIndex(7);

        /// <summary>False when the layer is switched off (a negative colour in the file).</summary>
        public bool IsVisible { get; set; } = true;

        public override string ToString() => Name;
    }
}
