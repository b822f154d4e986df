using System;
using System.Xml;
using System.Globalization;

namespace ELM.Model.Licence
{
    /// <summary>
    /// A licence record as the licence list shows it: its kind, when it was created, whether
    /// it is in force and the LED count it allows. Kept in the licence file as XML.
    /// </summary>
    public abstract class Licence
    {
        public enum LicenceType
        {
            Unlimited,
            Evaluation,
            time,
        }

        public delegate void InUseChangeHandler(Licence licence);

        /// <summary>Raised when the licence is taken into or out of use.</summary>
        public event InUseChangeHandler InUseChange;

        protected LicenceType m_type;
        protected DateTime m_createdAt = DateTime.Now;
        private bool m_inUse;

        public LicenceType Type
        {
            get { return m_type; }
        }

        public DateTime CreatedAt
        {
            get { return m_createdAt; }
        }

        public string Description { get; set; } = "";

        /// <summary>A short state note shown after the description; empty when there is none.</summary>
        public string Status { get; protected set; } = "";

        public bool InUse
        {
            get { return m_inUse; }
            set
            {
                if (m_inUse == value)
                    return;
                m_inUse = value;
                InUseChange?.Invoke(this);
            }
        }

        public abstract bool IsPermanent { get; }

        public abstract bool isActive { get; }

        public abstract int MaxLEDs { get; }

        /// <summary>A universe carries 170 RGB LEDs.</summary>
        public int MaxUniverses
        {
            get { return MaxLEDs / 170; }
        }

        public virtual void load(XmlNode node)
        {
            Description = XmlHelpers.getOptionalAttributeAsString(node, "description", "");
            m_createdAt = DateTime.Parse(XmlHelpers.getOptionalAttributeAsString(node, "createdAt", DateTime.Now.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
        }

        public virtual void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "type", m_type.ToString());
            XmlHelpers.setAttribute(node, "description", Description);
            XmlHelpers.setAttribute(node, "createdAt", m_createdAt.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>The licence the token-based licensing holds: no dates and no LED cap of its own.</summary>
    public class FullLicence : Licence
    {
        public FullLicence()
        {
            m_type = LicenceType.Unlimited;
        }

        public override bool IsPermanent
        {
            get { return true; }
        }

        public override bool isActive
        {
            get { return true; }
        }

        public override int MaxLEDs
        {
            get { return int.MaxValue; }
        }
    }
}
