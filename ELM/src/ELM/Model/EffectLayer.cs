using ELM.Model.Media;
using System.Xml;

namespace ELM.Model
{
    // ---------------------------------------------------------------
    // EffectLayer — one effect stack over the mapped surface
    // ---------------------------------------------------------------
    /// <summary>
    /// One layer of the effect stack that is drawn over the shape.
    /// It owns its media through a MediaZone, is blended over the layers
    /// below and can be hidden or switched to solo.
    /// </summary>
    public sealed class EffectLayer : IDisposable
    {
        /// <summary>
        /// The human readable name.
        /// </summary>
        public string Name { get; set; } = "layer";

        /// <summary>
        /// How the layer composites over the layers below.
        /// </summary>
        public StageMerger.EMergeMode BlendMode { get; set; } = StageMerger.EMergeMode.multiply;

        /// <summary>
        /// The layer opacity(the alpha it is composited with)
        /// </summary>
        public double Opacity { get; set; } = 1;

        /// <summary>
        /// Gets or sets whether the layer will be rendered or not
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary> Region left edge, normalised (0..1) area. </summary>
        public double RegionX { get; set; } = 0;

        /// <summary> Region top edge, normalised area. </summary>
        public double RegionY { get; set; } = 0;

        /// <summary> Region width, normalized to the output width, 1 = full width. </summary>
        public double RegionW { get; set; } = 1;

        /// <summary>Region height, normalized to the output height, 1 = full height. </summary>
        public double RegionH { get; set; } = 1;

        /// <summary>Gets whether a region other than the full layer is set. </summary>
        public bool HasRegion => RegionX > 0.0001 || RegionY > 0.0001 ||
                                 RegionW < 0.9999 || RegionH < 0.9999;

        /// <summary>Each layer owns its own media (independent of the others). </summary>
        public MediaSlot? Media
        {
            // The media lives on the zone, so setting it here and through Zone are the same thing.
            get => Zone.Media;
            set => Zone.Media = value;
        }

        /// <summary>Gets / sets whether the layer is soloed </summary>
        public bool IsSolo { get; set; }

        /// <summary>
        /// The id(string) of the layer.
        /// </summary>
        public string Id { get; private set; }
        
        /// <summary>
        /// The mediazone that drives the layer. Each layer has its own MediaZone.
        /// </summary>
        public MediaZone Zone { get; }

        /// <summary>
        /// Evaluates the media zone of the layer at the given speed.
        /// </summary>
        /// <param name="masterSpeed">The effects speed</param>
        /// <returns>True or false wheather media evaluated.</returns>
        public bool evaluate(double masterSpeed)
        {
            // disabled or without a media: contribute nothing
            if (!IsEnabled || Zone.Media == null)
            {
                // A disabled layer or a layer without media is still evaluated as deactivated, so
                // the zone's state is updated and not left as it was on the last frame.
                Zone.evaluateAsDeactivated();
                return false;
            }

            // The zone always runs at full opacity; the layer's own Opacity is kept apart, for the
            // blend with the layers below.
            Zone.Opacity = 1;
            Zone.Speed = masterSpeed;
            return Zone.evaluate();
        }

        /// <summary>Creates a new effect layer with the media at the width and height passed. </summary>
        public EffectLayer(int width, int height)
        {
            Zone = new MediaZone(width, height) { Opacity = 1 };
            // A new Guid per instance; the id is not saved or loaded, so it changes with each
            // load.
            Id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Save the layer properties to the effectlayer xml node.
        /// </summary>
        /// <param name="node">The layer xml node</param>
        public void save(XmlNode node)
        {
            // Media is stored by its slot id, and load takes the slot back from the media manager
            // by that id.
            XmlHelpers.setAttribute(node, "media", Zone.MediaId);
            XmlHelpers.setAttribute(node, "blend", BlendMode.ToString());
            XmlHelpers.setAttribute(node, "opacity", Opacity);
            XmlHelpers.setAttribute(node, "enabled", IsEnabled);
            XmlHelpers.setAttribute(node, "solo", IsSolo);
            XmlHelpers.setAttribute(node, "name", Name);
            XmlHelpers.setAttribute(node, "regionX", RegionX);
            XmlHelpers.setAttribute(node, "regionY", RegionY);
            XmlHelpers.setAttribute(node, "regionW", RegionW);
            XmlHelpers.setAttribute(node, "regionH", RegionH);
        }

        /// <summary>
        /// Load the layer properties from a xml node.
        /// </summary>
        /// <param name="node">Active xml to load layer properties from</param>
        /// <param name="mediaManager">Media manager the layer's media slot is taken from</param>
        public void load(XmlNode node, MediaManager mediaManager)
        {
            Name = XmlHelpers.getOptionalAttributeAsString(node, "name", "layer");
            BlendMode = XmlHelpers.getOptionalAttributeAsEnum(node, "blend", StageMerger.EMergeMode.multiply);
            Opacity = XmlHelpers.getOptionalAttributeAsDouble(node, "opacity", 1);
            IsEnabled = XmlHelpers.getOptionalAttributeAsBool(node, "enabled", true);
            IsSolo = XmlHelpers.getOptionalAttributeAsBool(node, "solo", false);
            RegionX = XmlHelpers.getOptionalAttributeAsDouble(node, "regionX", 0);
            RegionY = XmlHelpers.getOptionalAttributeAsDouble(node, "regionY", 0);
            RegionW = XmlHelpers.getOptionalAttributeAsDouble(node, "regionW", 1);
            RegionH = XmlHelpers.getOptionalAttributeAsDouble(node, "regionH", 1);
            // -1 marks no media; the zone keeps any media it had.
            int id = XmlHelpers.getOptionalAttributeAsInt(node, "media", -1);
            if (id != -1)
                Zone.Media = mediaManager.getSlot(id);
        }

        /// <summary>
        /// Disposes the mediazone of the layer.
        /// </summary>
        public void Dispose()
        {
            Zone.Dispose();
        }
    }
}
