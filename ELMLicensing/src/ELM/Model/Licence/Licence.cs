/*
 * A dated licence whose validity runs from a start date through the end of a last day, read from
 * and written to XML attributes. Setting From shifts the whole window and raises DateChange. A
 * window longer than 3650 days counts as permanent, so it is always active and its start cannot
 * change. The LED cap comes from maxLEDs, or from a legacy maxU value when maxLEDs is absent.
 */
using System;

using System.Xml;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Net.Http;

using ELM.Licensing;
using ELM.Licensing.Demo;
using ELM.Licensing.Hardware;
using ELM.Licensing.Server;
using ELM.Licensing.Tokens;
using ELM.Licensing.Verification;

namespace ELM.Model.Licence
{     
        public class TimeLicence : Licence
    {
        #region Events

        public delegate void DateChangeHandler(TimeLicence licence);
        public event DateChangeHandler DateChange;


        #endregion

        #region Fields
        private DateTime m_from;
        private DateTime m_to;
        /// <summary>
        /// int.MaxValue means no LED cap; load keeps it when neither maxLEDs nor maxU is present.
        /// </summary>
        private int m_maxLeds = (int.MaxValue);

        #endregion

        #region Constructor

        internal TimeLicence()
        {
            m_type = LicenceType.time;
            m_createdAt = DateTime.Now;
            m_from = DateTime.Now;
            m_to = DateTime.Now;
        }

        protected internal TimeLicence(DateTime from, int nbDays)
        {
            m_createdAt = DateTime.Now;
            m_from = from;
            // Example: from = 1 Mar 00:00 and nbDays = 3 gives 3 Mar 00:00, then 3 Mar 23:59 after
            // the next step; nbDays = 0 ends one minute before a midnight start.
            m_to = from.Add(TimeSpan.FromDays(nbDays- 1));
            // Set day to 23:59 for last day
            m_to = m_to.Add(TimeSpan.FromMinutes(1439));
            m_type = LicenceType.time;
        }

        #endregion

        #region Public methods

        internal string GenuineMarker { get; set; }

        public DateTime From
        {
            set
            {
                // The span is taken before m_from changes, so the window moves rather than
                // stretching.
                TimeSpan tspan = m_to - m_from;
                m_from = value;
                m_to = m_from.Add(tspan);
                if (DateChange != null)
                    DateChange(this);
            }
            get
            {
                return m_from;
            }
        }

        public DateTime To
        {
            get
            {
                return m_to;
            }
        }

        public bool CanChangeFrom
        {
            get
            {
                // The start can be moved only while it still lies in the future and the window is
                // not permanent.
                return From > DateTime.Now && !IsPermanent;
            }
        }

        public override bool IsPermanent
        {
            get
            {
                // When load finds neither from nor to, the window is 5475 days plus 23:59, so it
                // counts as permanent.
                return ((m_to - m_from).TotalDays > 3650);
            }
        }

        #endregion

        #region Properties

        public override bool isActive
        {
            get
            {
                if(IsPermanent)
                    return true;

                // Both bounds are inclusive, and m_to sits at 23:59, so the last day is active up
                // to that minute.
                return (DateTime.Now >= m_from && DateTime.Now <= m_to);
            }
        }

        public override int MaxLEDs
        {
            get
            {
                return m_maxLeds;
            }
        }
        #endregion

        #region Methods

        public override void load(XmlNode node)
        {
            base.load(node);

            m_from = DateTime.Parse(XmlHelpers.getOptionalAttributeAsString(node, "from", DateTime.Now.Date.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
            m_to = DateTime.Parse(XmlHelpers.getOptionalAttributeAsString(node, "to", (DateTime.Now + TimeSpan.FromDays(5475)).Date.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
            // Set day to 23:59 for last day
            m_to = m_to.Add(TimeSpan.FromMinutes(1439));

            XmlAttribute maxLedsAttr = XmlHelpers.getAttributeCaseInsensitive(node, "maxLEDs");
            if (maxLedsAttr != null)
            {
                // On a parse failure TryParse sets m_maxLeds to 0 before the throw.
                if (!Int32.TryParse(maxLedsAttr.InnerText, out m_maxLeds))
                    throw new Exception("Couldn't parse maxLEDs attribute in trial licence file. Value is "
                                         + maxLedsAttr.InnerText);
            }
            else
            {
                // For backwards compatibility check if maxU attribute exists and convert to maxLeds
                XmlAttribute maxUAttr = XmlHelpers.getAttributeCaseInsensitive(node, "maxU");
                if (maxUAttr != null)
                {
                    int maxU;
                    // Integer division runs first: maxU 1000 gives 1000 / 512 = 1, then 170 LEDs,
                    // and any maxU below 512 gives 0.
                    if (!Int32.TryParse(maxUAttr.InnerText, out maxU))
                        throw new Exception("Couldn't parse maxU attribute in trial licence file. Value is "
                                             + maxUAttr.InnerText);
                    else
                        m_maxLeds = maxU / 512 * 170;
                }
            }

           
        }

        public override void save(XmlNode node)
        {
            base.save(node);
            // Only the dates are written, so the 23:59 on m_to is dropped here and added back by
            // load, which keeps a save-and-load round trip stable.
            XmlHelpers.setAttribute(node, "from", m_from.Date.ToString(CultureInfo.InvariantCulture));
            XmlHelpers.setAttribute(node, "to", m_to.Date.ToString(CultureInfo.InvariantCulture));
            XmlHelpers.setAttribute(node, "maxLEDs", MaxLEDs);
        }

        /// <summary>
	    /// get the description of the licence record
	    /// </summary>
	    /// <returns></returns>
        public override String ToString()
        {
            return String.Format(CultureInfo.CurrentCulture,
			    "{0}: {1} - {2}",
			    Description,
			    m_from.ToLongDateString(),
			    m_to.ToLongDateString()
			    );
        }

        #endregion
    }

}
