/*
 * Contract for a value that controls can bind to: a stable id, display name, kind and range,
 * reading or writing it normalized or raw, pulsing it, and flagging it as remotely controlled
 * under a name.
 */
using ELM.View;

namespace ELM.Model.Binding
{
	public interface IBindableTarget
	{
		string StableId
		{
			get;
		}

		LocalizedString DisplayName
		{
			get;
		}

		BindableKind Kind
		{
			get;
		}

		double Min
		{
			get;
		}
		double Max
		{
			get;
		}
		int? Steps
		{
			get;
		}

		double GetNormalized();
		void SetNormalized(double v01);
		void SetRaw(double native);
		void Pulse();
		bool IsRemotelyControlled
		{
			get;
			set;
		}
		string RemoteName
		{
			get;
			set;
		}
	}
}
