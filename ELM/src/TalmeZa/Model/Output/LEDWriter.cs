/*
 * Writes pixel colors into universe buffers at DMX addresses. One overload takes red, green and
 * blue multipliers, and SupportColorMult reports whether multipliers are supported.
 */
namespace TalmeZa.Model.Output
{
	public interface LEDWriter
	{
		void write(UniverseBuffer[] buffers, DMXAddress[] addresses, Constants.RGB[] pixels);

		bool SupportColorMult
		{
			get;
		}

		void write(UniverseBuffer[] buffers, DMXAddress[] addresses, 
			Constants.RGB[] pixels, double redMult, double greenMult, double blueMult);
	}
}
