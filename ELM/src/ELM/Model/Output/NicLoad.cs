using System.Windows.Media;

namespace ELM.Model.Output
{
    /// <summary>
    /// One card's badge in the universes config: how many universes are routed to it against what it can
    /// carry per frame.
    /// </summary>
    public sealed class NicLoad
    {
        public string Display { get; set; }
        public Brush ColorBrush { get; set; }
        public Brush StatusBrush { get; set; }
        public string StatusText { get; set; }
    }
}
