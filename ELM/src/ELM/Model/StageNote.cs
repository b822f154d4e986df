/*
 * Holds a stage note's position, text and scale, writes them as XML attributes and reads them
 * back, and raises a change event from each setter only when the stored value differs. load
 * assigns through the setters, so subscribers hear each loaded value that differs from the current
 * one.
 */
using System;
using System.Xml.Serialization;

namespace ELM.Model
{
    /// <summary>
    /// A text note placed at a position on a stage, with its own scale.
    ///
    /// XChanged/YChanged/ScaleChanged/TextChanged are raised only when the value
    /// actually changes.
    /// </summary>
    public class StageNote
    {
        /// <summary>
        /// The scale attribute is written from the raw field; load treats it as optional and falls
        /// back to 1.
        /// </summary>
        public void save(System.Xml.XmlNode node)
        {
            XmlHelpers.setAttribute(node, "x", X);
            XmlHelpers.setAttribute(node, "y", Y);
            XmlHelpers.setAttribute(node, "text", Text);
            XmlHelpers.setAttribute(node, "scale", m_scale);
        }

        public void load(
            System.Xml.XmlNode node,
            double scaleX = 1.0d,
            double scaleY = 1.0d)
        {
            // Positions are multiplied by the per-axis factors, e.g. x=100 with scaleX=2 loads as
            // X=200.
            X = XmlHelpers.getMandatoryAttributeAsDouble(node, "x") * scaleX;
            Y = XmlHelpers.getMandatoryAttributeAsDouble(node, "y") * scaleY;
            Text = XmlHelpers.getMandatoryAttributeAsString(node, "text");
            // The scale uses the smaller factor and is clamped to [1/6, 1000]: a stored 2 with
            // factors 2 and 0.5 loads as 1.0, and a stored 0.1 with factors 1 loads as 1/6.
            Scale = Constants.restrainValue(
                XmlHelpers.getOptionalAttributeAsDouble(node, "scale", 1.0d)
                    * Math.Min(scaleX, scaleY),
                1.0d / 6.0d,
                1000.0d);
        }

        public event EventHandler<double> XChanged;
        public double X
        { 
            get
            {
                return m_x;
            }
            set
            {
                if (m_x == value)
                    return;

                m_x = value;
                XChanged?.Invoke(this, m_x);
            }
        }
        private double m_x;

        public event EventHandler<double> YChanged;
        public double Y
        {
            get
            {
                return m_y;
            }
            set
            {
                if (m_y == value)
                    return;

                m_y = value;
                YChanged?.Invoke(this, m_y);
            }
        }
        private double m_y;

        public event EventHandler<double> ScaleChanged;
        public double Scale
        {
            get
            {
                return m_scale;
            }
            set
            {
                if (m_scale == value)
                    return;

                m_scale = value;
                ScaleChanged?.Invoke(this, m_scale);
            }
        }
        /// <summary>
        /// Starts at 1, the same value load uses when the scale attribute is absent.
        /// </summary>
        private double m_scale = 1;
        
        public event EventHandler<string> TextChanged;
        public string Text
        {
            get
            {
                return m_text;
            }
            set
            {
                // String == compares contents, so assigning an equal but distinct string raises
                // nothing.
                if (m_text == value)
                    return;

                m_text = value;
                TextChanged?.Invoke(this, m_text);
            }
        }
        private string m_text = "";
    }
}
