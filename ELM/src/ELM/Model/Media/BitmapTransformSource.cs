/*
 * Builds an animation configuration with two zoom values, two position values, a rotation and two
 * invert toggles, restores it from XML, and copies its values into a BitmapTransform on each
 * evaluate call. The constructor defines the properties, records them as defaults, loads saved
 * values, then wraps the configuration in a RemotelyControllable and loads that from the optional
 * DataSource child. ConfigurationData writes the same BitmapSource/DataSource layout back out.
 */
using System.Xml;
using ELM.Model.Media.Anim;
using ELM.View;

namespace ELM.Model.Media
{
	public class BitmapTransformSource
	{
		public BitmapTransformSource(XmlNode config, bool speedEnabled = false)
		{
			Transform = new BitmapTransform(1, 1);
			m_configuration = new Model.Media.Anim.Configuration();
			// Zoom is a signed value from -10 to 10; evaluate turns it into a scale through
			// Constants.zoomToScale.
			m_configuration.Size2 =
				new Model.Media.Anim.Configuration.DoubleProperty()
				{
					DisplayName = new LocalizedString("Zoom X", "Input.GL.Anim.ZoomX"),
					Min = -10.0,
					Max = 10.0,
					Value = 0.0
				};
			m_configuration.Size3 =
				new Model.Media.Anim.Configuration.DoubleProperty()
				{
					DisplayName = new LocalizedString("Zoom Y", "Input.GL.Anim.ZoomY"),
					Min = -10.0,
					Max = 10.0,
					Value = 0.0
				};
			m_configuration.Size4 =
				new Model.Media.Anim.Configuration.DoubleProperty()
				{
					DisplayName = new LocalizedString("Position X", "Input.GL.Anim.PositionX"),
					Min = -1,
					Max = 1.0,
					Value = 0.0
				};
			m_configuration.Size5 =
				new Model.Media.Anim.Configuration.DoubleProperty()
				{
					DisplayName = new LocalizedString("Position Y", "Input.GL.Anim.PositionY"),
					Min = -1,
					Max = 1.0,
					Value = 0.0
				};
			m_configuration.Size6 =
				new Model.Media.Anim.Configuration.DoubleProperty()
				{
					DisplayName = new LocalizedString("Rotation", "Input.GL.Anim.Rotation"),
					Min = -180,
					Max = 180,
					Value = 0.0
				};
			m_configuration.Toggle1 =
				new Model.Media.Anim.Configuration.BoolProperty() { DisplayName = new LocalizedString("Invert X", "Input.GL.Anim.InvertX") };
			m_configuration.Toggle2 =
				new Model.Media.Anim.Configuration.BoolProperty() { DisplayName = new LocalizedString("Invert Y", "Input.GL.Anim.InvertY") };
			// Speed and TimeOffset stay in their default state unless the caller asks for them.
			if (speedEnabled)
			{
				m_configuration.Speed.IsEnabled = true;
				m_configuration.TimeOffset.IsEnabled = true;
			}
			// This runs before load, so the stored defaults are these constructor values, not the
			// loaded ones.
			m_configuration.saveAsDefault();
			if (config != null)
			{
				m_configuration.load(config);
			}
			// RemotelyControllable builds its targets from the configuration's properties, so it
			// must be created after they are assigned.
			RemotelyControllable = new Model.Media.RemotelyControllable(m_configuration);
			if (config != null)
			{
				var remoteConfig = config.getOptionalChild("DataSource");
				if (remoteConfig != null)
				{
					RemotelyControllable.load(remoteConfig);
				}
			}
		}

		public BitmapTransform Transform { get; }
		public RemotelyControllable RemotelyControllable { get; private set; }
		private Anim.Configuration m_configuration = null;
		public Anim.Configuration Configuration => m_configuration;

		public XmlNode ConfigurationData
		{
			get
			{
				var doc = new XmlDocument();
				XmlNode configNode = doc.createChild("BitmapSource");
				m_configuration.save(configNode);
				// The DataSource child mirrors what the constructor reads back through
				// RemotelyControllable.load.
				RemotelyControllable.save(configNode.createChild("DataSource"));
				return configNode;
			}
		}

		public void evaluate()
		{
			// Remote evaluation runs first so that values it applies reach this call's transform.
			RemotelyControllable.evaluate();
			Transform.ScaleX = Constants.zoomToScale(m_configuration.Size2.effective(0));
			Transform.ScaleY = Constants.zoomToScale(m_configuration.Size3.effective(0));
			Transform.TranslateX = m_configuration.Size4.effective(0);
			Transform.TranslateY = m_configuration.Size5.effective(0);
			Transform.RotationDegrees = m_configuration.Size6.effective(0);
			Transform.IsXInverted = m_configuration.Toggle1.effective(false);
			Transform.IsYInverted = m_configuration.Toggle2.effective(false);
		}
	}
}
