// Stands in for netDxf.Entities.EntityObject and EntityType: what every drawing entity has.
using netDxf.Tables;

namespace netDxf.Entities
{
    public enum EntityType
    {
        Line,
        Polyline2D,
        Polyline3D,
        Arc,
        Circle,
        Ellipse,
        Spline,
        Text,
        MText,
    }

    public abstract class EntityObject
    {
        protected EntityObject(EntityType type)
        {
            Type = type;
        }

        public EntityType Type { get; }

        public Layer Layer { get; set; }

        public AciColor Color { get; set; } = AciColor.ByLayer;

        /// <summary>False when the entity itself is marked invisible (group code 60).</summary>
        public bool IsVisible { get; set; } = true;

        /// <summary>The extrusion direction; planar entities lie in the plane normal to it.</summary>
        public Vector3 Normal { get; set; } = Vector3.UnitZ;

        /// <summary>Gives a part made from this entity the same layer, colour and visibility.</summary>
        internal T CopyPropertiesTo<T>(T other) where T : EntityObject
        {
            other.Layer = Layer;
            other.Color = Color;
            other.IsVisible = IsVisible;
            return other;
        }
    }
}
