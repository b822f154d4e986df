using System.Globalization;
using System.Xml;
using ELM.Model.Binding;
using ELM.Model.Binding.Targets;
using ELM.Model.Media.GLSL.Isf;
using ELM.View;

namespace ELM.Model.Media
{
	/// <summary>
	/// Wraps together the supported ways to expose parameters for remote control (currently just DMX).
	/// 
	/// There is one per media, and one per effect; but each has exactly one evaluator per
	/// ResultingEvaluator type - that enforced by the UI. It's easier to stay that way for now as we haven't 
	/// explored the app user experience when having multiple evaluators for the same parameter in the same 
	/// or different remotely control source.
	/// 
	/// Also, for providing the user with a somewhat typeless initial experience in terms of the UI offering
	/// parameters that are remotely controllable, we include a "null" starting evaluator type that makes the
	/// parameter controllable remotely by default, but does not define a specific Remote endpoint. This is to
	/// provide users with something they can start messing with in terms of the code paths, but will still need
	/// to set up something else for real. This is of course replaced as soon as, ait example, the user
	/// configures DMX - see DMXUniversesControl
	/// </summary>
	public class RemotelyControllable : IDisposable
	{
		//
		//	Configuration and public static stuff
		//
		public RemotelyControllable(Model.Media.Anim.Configuration config)
		{
			Configuration = config;
			m_evaluators = new List<ParameterEvaluator>();
			foreach (var b in buildTargets(config))
			{
				m_evaluators.Add(new NullParameterEvaluator(b));
			}
		}

		//
		//	Configuration and public static stuff
		//
		static IEnumerable<IBindableTarget> buildTargets(Model.Media.Anim.Configuration config)
		{
			// Maps each property that backs an ISF float or int parameter to that parameter's
			// name, so a clashing id can be qualified as "ISF <name>".
			var names = isfBackedPropertyNames(config);
			// The comparison ignores case, so "Zoom X" and "zoom x" count as a clash. The lookups
			// by StableId elsewhere in this class compare case-sensitively.
			var usedStableIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var p in config.SizeProperties)
			{
				yield return new DoublePropertyTarget(uniqueId(p.DisplayName.Default, p, names, usedStableIds), p, null);
			}
			foreach (var p in config.NumberProperties.OfType<Model.Media.Anim.Configuration.IntProperty>())
			{
				yield return new IntPropertyTarget(uniqueId(p.DisplayName.Default, p, names, usedStableIds), p);
			}
			foreach (var isf in config.IsfComplexParams)
			{
				foreach (var target in BindableTargetFactory.ForIsfParam(isf, isf.Name))
				{
					// ISF complex targets are recorded after the plain properties have been named.
					// A plain property with the same name therefore keeps its plain id, and only
					// later plain names are checked against these ids.
					usedStableIds.Add(target.StableId);
					yield return target;
				}
			}
		}

		static string uniqueId(string baseName, object parent, IReadOnlyDictionary<object, string> names,
			HashSet<string> seen)
		{
			if (seen.Add(baseName))
			{
				return baseName;
			}
			// Only a clashing name is qualified. If the property backs an ISF parameter named
			// "zoom", the id becomes "ISF zoom"; otherwise it becomes "Zoom X (ordinary)". The
			// first holder keeps the plain display name, so ids already saved by name still
			// resolve.
			var qualified = names.TryGetValue(parent, out var n) && !string.IsNullOrEmpty(n)
				? "ISF " + n
				: $"{baseName} (ordinary)";
			var id = qualified;
			// The suffix counts from 2, so a second clash gives "Zoom X (ordinary) #2" and a third
			// gives "#3". The loop ends once Add succeeds, so every returned id is unique within
			// this configuration.
			for (int i = 2; !seen.Add(id); i++)
			{
				id = qualified + " #" + i;
			}
			return id;
		}

		static IReadOnlyDictionary<object, string> isfBackedPropertyNames(Model.Media.Anim.Configuration config)
		{
			var map = new Dictionary<object, string>();
			foreach (var isf in config.IsfParams)
			{
				switch (isf)
				{
					case IsfFloatParameter f when f.Property != null:
						map[f.Property] = isf.Name;
						break;
					case IsfIntParameter i when i.Property != null:
						map[i.Property] = isf.Name;
						break;
				}
			}
			return map;
		}

		public Model.Media.Anim.Configuration Configuration { get; private set; }

		public void setEvaluator(ParameterEvaluator evaluator)
		{
			// try find matching evaluator and change it, so that it does not get overriddent by something
			// more generic like the DMX
			var matchingEvaluator = m_evaluators.FirstOrDefault(a => a.Target.StableId == evaluator.Target.StableId);
			// A replacement happens only when an evaluator with the same StableId already exists.
			// An evaluator for an unknown target is dropped, so the list keeps exactly one
			// evaluator per target. The replaced evaluator is disposed, which for DMX detaches its
			// static event handler.
			if (matchingEvaluator != null && matchingEvaluator != evaluator)
			{
				var index = m_evaluators.IndexOf(matchingEvaluator);
				if (index != -1)
				{
					matchingEvaluator.Dispose();
					m_evaluators[index] = evaluator;
				}
			}
		}

		public IEnumerable<IBindableTarget> Targets => m_evaluators.Select(a => a.Target);

		private List<ParameterEvaluator> m_evaluators = null;

		//
		//	Lookup methods
		//
		public IBindableTarget findTarget(string displayName) =>
			Targets.FirstOrDefault(a => string.Equals(a.DisplayName.Default, displayName,
				StringComparison.OrdinalIgnoreCase));

		public ParameterEvaluator getEvaluator(IBindableTarget target) =>
			m_evaluators.FirstOrDefault(a => a.Target.StableId == target.StableId);

		public ParameterEvaluator getEvaluator(Anim.Configuration.NumberProperty<double> param) =>
			m_evaluators.FirstOrDefault(a => a.Target is DoublePropertyTarget d && d.Property == param);

		//
		//	User Interface stuff
		//
		public IEnumerable<Anim.Configuration.NumberProperty<double>> ControllableParameters =>
			m_evaluators.Select(a => a.Target).OfType<DoublePropertyTarget>()
				.Select(a => a.Property);

		//
		//	Operations
		//
		public void evaluate()
		{
			Configuration?.evaluate();
			foreach (var evaluator in m_evaluators)
			{
				evaluator.evaluate();
			}
		}

		//
		//	Persistence
		//
		public void save(XmlNode node)
		{
			foreach (var evaluator in m_evaluators)
			{
				// Only enabled evaluators are written. NullParameterEvaluator is never enabled by
				// this class, so its throwing save is not reached from here.
				if (evaluator.IsEnabled)
				{
					XmlNode valueNode = node.createChild("RemoteEvaluator");
					valueNode.setAttribute("name", evaluator.Target.DisplayName.Default);
					valueNode.setAttribute("stableId", evaluator.Target.StableId);
					valueNode.setAttribute("type", evaluator.Type);
					evaluator.save(valueNode);
				}
			}
		}

		public void load(XmlNode node)
		{
			foreach (XmlNode valueNode in node.ChildNodes)
			{
				if (valueNode.Name == "RemoteEvaluator")
				{
					var paramName = valueNode.getMandatoryAttributeAsString("name");
					var stableId = valueNode.getOptionalAttributeAsString("stableId", null);
					// StableId is tried first. Files without the attribute, or whose id no longer
					// matches, fall back to the display name, compared case-sensitively unlike
					// findTarget.
					var target = stableId != null
						? Targets.FirstOrDefault(a => a.StableId == stableId)
						: null;
					if (target == null)
					{
						target = Targets.FirstOrDefault(a => a.DisplayName.Default == paramName);
					}
					if (target != null)
					{
						var type = valueNode.getMandatoryAttributeAsString("type");
						var evaluator = getEvaluatorFromType(type, target);
						// An unknown type is skipped without error, and the target keeps its
						// current evaluator.
						if (evaluator != null)
						{
							evaluator.load(valueNode);
							// IsEnabled is set after load has set Address, so updateRemoteName
							// publishes the "DMX nnn" name that was just read.
							evaluator.IsEnabled = true;
							setEvaluator(evaluator);
						}
					}
				}
			}
		}

		private ParameterEvaluator getEvaluatorFromType(string type, IBindableTarget target)
		{
			if (type == DMXRemoteParameterEvaluator.TYPE)
			{
				return new DMXRemoteParameterEvaluator(target);
			}
			return null;
		}

		public void Dispose()
		{
			foreach (var evaluator in m_evaluators)
			{
				evaluator.Dispose();
			}
		}
	}

	/// <summary>
	/// Starting point to mark some paramters as remotely controllable, but without specifying anything more precise
	/// than that they are remotely controlled
	/// 
	/// This class should not be used anymore once the user picks a specifc consumer of remote parameters, such
	/// as DMX.
	/// </summary>
	public class NullParameterEvaluator : ParameterEvaluator
	{
		public NullParameterEvaluator(IBindableTarget target)
		{
			Target = target;
		}

		public string Type => "Null";

		public bool IsEnabled { get; set; }

		public IBindableTarget Target { get; private set; }
		public void Dispose() {}
		public void evaluate()
		{
			// Marks the target as not remotely controlled on every evaluation, so a null evaluator
			// that replaced a DMX one clears the remote flag.
			Target.IsRemotelyControlled = false;
		}

		public void load(XmlNode node) {}

		public void save(XmlNode node)
		{
			throw new Exception("Should not be saved");
		}
	}

	/// <summary>
	/// Makes the remote control use the ArtNet/DMX transport
	/// </summary>
	public class DMXRemoteParameterEvaluator : ParameterEvaluator
	{
		//
		//	Configuration and public static stuff
		//
		public DMXRemoteParameterEvaluator(IBindableTarget target)
		{
			Target = target;
			m_binding = new ParameterBinding(target);
			// The event is static, so every instance stays subscribed until Dispose. Each
			// evaluator that is replaced or dropped must be disposed.
			DMXActiveChange += DMXRemoteParameterEvaluator_DMXActiveChange;
		}

		public DMXRemoteParameterEvaluator(Model.Media.Anim.Configuration.NumberProperty<double> param) :
			this(new DoublePropertyTarget(param.DisplayName.Default, param as Model.Media.Anim.Configuration.DoubleProperty ??
				throw new ArgumentException("Currently only double parameters are supported"), null)) {}

		public void Dispose()
		{
			DMXActiveChange -= DMXRemoteParameterEvaluator_DMXActiveChange;
		}

		private void DMXRemoteParameterEvaluator_DMXActiveChange(object sender, bool a)
		{
			updateRemoteName();
		}

		public string Type => TYPE;

		public IBindableTarget Target { get; private set; }
		private readonly ParameterBinding m_binding = null;

		//
		//	Subscribers
		//
		public bool IsEnabled
		{
			get => m_isEnabled;
			set
			{
				if (m_isEnabled == value)
					return;
				m_isEnabled = value;
				updateRemoteName();
			}
		}

		private bool m_isEnabled = false;

		public static event EventHandler<bool> DMXActiveChange = null;

		public static DMXUniversesBuffer DMXBuffer
		{
			get => m_dmxBuffer;
			// you'll have to set DMXBuffer accordingly whenever it changes
			set
			{
				if (m_dmxBuffer == value)
				{
					return;
				}
				if (m_dmxBuffer != null)
				{
					m_dmxBuffer.IsActiveChange -= M_dmxBuffer_IsActiveChange;
				}
				m_dmxBuffer = value;
				if (m_dmxBuffer != null)
				{
					m_dmxBuffer.IsActiveChange += M_dmxBuffer_IsActiveChange;
				}
			}
		}

		private static DMXUniversesBuffer m_dmxBuffer;

		public int NbChannels
		{
			get => m_binding.NbChannels;
			set => m_binding.NbChannels = value;
		}

		private static void M_dmxBuffer_IsActiveChange(object sender, bool a)
			=> DMXActiveChange?.Invoke(sender, a);

		//
		//	User Interface bindings
		//
		public int Address
		{
			get => m_address;
			set
			{
				m_address = value;
				// The address is zero-based but shown one-based and padded to three digits:
				// address 0 gives "DMX 001", and address 511 gives "DMX 512".
				m_name = string.Format(CultureInfo.InvariantCulture, "DMX {0:d3}", m_address + 1);
				updateRemoteName();
			}
		}

		public double ScaleMinimum
		{
			get => m_binding.ScaleMinimum;
			set => m_binding.ScaleMinimum = value;
		}

		public double ScaleMaximum
		{
			get => m_binding.ScaleMaximum;
			set => m_binding.ScaleMaximum = value;
		}

		private int m_address;
		private string m_name = "";

		private void updateRemoteName()
		{
			if (IsEnabled)
			{
				Target.RemoteName = m_name;
			}
			// The target counts as remotely controlled only while it is enabled and a buffer is
			// present and active. The name is still kept while the buffer is inactive.
			Target.IsRemotelyControlled = DMXBuffer != null && DMXBuffer.IsActive && IsEnabled;
		}

		//
		//	Operations
		//

		public void evaluate()
		{
			if (IsEnabled)
			{
				if (DMXBuffer != null && DMXBuffer.IsActive)
				{
					// A value of 1 reads a single 8-bit channel; any other channel count reads a
					// 16-bit value starting at Address.
					var value = NbChannels == 1
						? DMXBuffer.value(DMXBuffer.MediaUniverseOffset, Address)
						: DMXBuffer.value16(DMXBuffer.MediaUniverseOffset, Address);
					m_binding.applyDmx(value);
				}
			}
		}

		//
		//	Persisting
		//
		public void save(XmlNode node)
		{
			node.setAttribute("dmxAddress", Address);
			node.setAttribute("scaleMinimum", ScaleMinimum);
			node.setAttribute("scaleMaximum", ScaleMaximum);
			node.setAttribute("nbChannels", NbChannels);
		}

		public void load(XmlNode node)
		{
			Address = node.getMandatoryAttributeAsInt("dmxAddress");
			ScaleMinimum = node.getMandatoryAttributeAsDouble("scaleMinimum");
			ScaleMaximum = node.getMandatoryAttributeAsDouble("scaleMaximum");
			// optional to reload old projects more easily
			NbChannels = node.getOptionalAttributeAsInt("nbChannels", 1);
		}

		public static string TYPE = "DMX";
	}
}
