// Stands in for OSC.NET's message: an address pattern and its arguments, with the numeric ones as floats.
namespace OSC.NET
{
    public class OSCMessage : OSCPacket
    {
        public OSCMessage(string address) : base(address)
        {
        }

        /// <summary>The numeric arguments (int32, float32, int64, double) in order, as floats.</summary>
        public List<float> numbers { get; } = new List<float>();

        public int NbValidNumbers => numbers.Count;

        public override bool IsBundle() => false;

        public void Append(object value)
        {
            Values.Add(value);
            switch (value)
            {
                case int i: numbers.Add(i); break;
                case float f: numbers.Add(f); break;
                case long l: numbers.Add(l); break;
                case double d: numbers.Add((float)d); break;
            }
        }
    }
}
