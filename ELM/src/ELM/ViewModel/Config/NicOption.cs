using CommunityToolkit.Mvvm.ComponentModel;
using System.Net;
using System.Windows.Media;

namespace ELM.ViewModel.Config
{
    /// <summary>
    /// One network card the universes page offers: what the lists show, and the enabled and fallback
    /// ticks that the page writes back to the NIC binding.
    /// </summary>
    public partial class NicOption : ObservableObject
    {
        public string Mac { get; set; }
        public string Ip { get; set; }
        public string Display { get; set; }
        public Brush ColorBrush { get; set; }
        public string CardLabel { get; set; }
        public byte[] IpBytes { get; set; }
        public byte[] MaskBytes { get; set; }
        public double MaxPps { get; set; }
        public string Limitation { get; set; }

        [ObservableProperty] private bool _isEnabled;
        [ObservableProperty] private bool _isFallback;

        /// <summary>
        /// True when the address lies in this card's subnet, so a universe sent to it leaves on this card.
        /// </summary>
        public bool Contains(IPAddress address)
        {
            if (address == null || IpBytes == null || MaskBytes == null) return false;
            byte[] bs = address.GetAddressBytes();
            if (bs.Length != IpBytes.Length || MaskBytes.Length != IpBytes.Length) return false;
            for (int i = 0; i < bs.Length; i++)
            {
                if ((MaskBytes[i] & bs[i]) != (MaskBytes[i] & IpBytes[i])) return false;
            }
            return true;
        }

        public override string ToString() => Display;
    }
}
