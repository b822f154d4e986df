using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ELM.Model
{
    public class NetworkAdapterManager
    {
        /// <summary>
        /// Subscribers receive the manager's own list instance, not a copy; NetworkAdapters is the
        /// accessor that copies.
        /// </summary>
        public delegate void AdaptersChangeHandler(List<NetworkAdapter> adapters);
        public event AdaptersChangeHandler AdaptersChange;
        private NetworkAdapter m_defaultNetworkAdapter;
        private NetworkAdapter m_anyNetworkAdapter;
        private List<NetworkAdapter> m_adapters = new List<NetworkAdapter>();

        public NetworkAdapterManager()
        {
            // This loopback entry is built once and reinserted at the head of every scan. Its name
            // contains "loopback", so NetworkAdapterCapabilities treats it as tunnelled and it
            // never supports broadcast. Its 127. address keeps it out of NicIdentity's table.
            this.m_defaultNetworkAdapter = new NetworkAdapter();
            this.m_defaultNetworkAdapter.ip = "127.0.0.1";
            this.m_defaultNetworkAdapter.ipBytes = new byte[4] { 127, 0, 0, 1 };
            this.m_defaultNetworkAdapter.mac = "127.0.0.1";
            this.m_defaultNetworkAdapter.macBytes = new byte[4] { 127, 0, 0, 1 };
            this.m_defaultNetworkAdapter.mask = "255.0.0.0";
            this.m_defaultNetworkAdapter.maskBytes = new byte[4] { 255, 255, 255, 255 };
            this.m_defaultNetworkAdapter.broadcastIp = "255.0.0.0";
            this.m_defaultNetworkAdapter.type = NetworkInterfaceType.Loopback;
            this.m_defaultNetworkAdapter.name = "Loopback Pseudo-Interface";
            defineTheAnyAdapter();
        }

        public void start()
        {
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
        }

        public void stop()
        {
            // Removal works with new delegate instances because delegates compare equal by target
            // and method.
            NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
            NetworkChange.NetworkAvailabilityChanged -= new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
        }

        private void defineTheAnyAdapter()
        {
            // This wildcard entry is never added to m_adapters, so callers must ask for AnyAdapter
            // explicitly.
            this.m_anyNetworkAdapter = new NetworkAdapter();
            this.m_anyNetworkAdapter.ip = "0.0.0.0";
            this.m_anyNetworkAdapter.connected = true;
            this.m_anyNetworkAdapter.ipBytes = new byte[4] { 0, 0, 0, 0 };
            this.m_anyNetworkAdapter.mac = "0.0.0.0";
            this.m_anyNetworkAdapter.macBytes = new byte[4] { 0, 0, 0, 0 };
            this.m_anyNetworkAdapter.mask = "255.255.0.0";
            this.m_anyNetworkAdapter.maskBytes = new byte[4] { 255, 255, 255, 255 };
            this.m_anyNetworkAdapter.broadcastIp = "255.255.0.0";
            this.m_anyNetworkAdapter.type = NetworkInterfaceType.Ethernet;
            this.m_anyNetworkAdapter.name = "Any Ethernet interface";
        }

        public void scanForAdapters()
        {
            collectNetworkInferfaceInformation();
            // Inserting after the rebuild keeps loopback at element 0 and the list non-empty, so
            // findSuitableFromList never throws its no-adapter exception on it. That method starts
            // from element 0 and moves to the first adapter that supports broadcast when no saved
            // MAC or IP matches.
            m_adapters.Insert(0, m_defaultNetworkAdapter);
            if (AdaptersChange != null)
            {
                AdaptersChange(this.m_adapters);
            }
        }

        public List<NetworkAdapter> NetworkAdapters
        {
            get
            {
                // This is a shallow copy: callers can reorder it freely, but the NetworkAdapter
                // objects are shared.
                return new List<NetworkAdapter>(m_adapters);
            }
        }

        public NetworkAdapter LoopbackAdapter
        {
            get
            {
                return m_defaultNetworkAdapter;
            }
        }

        public NetworkAdapter AnyAdapter
        {
            get
            {
                return m_anyNetworkAdapter;
            }
        }

        private void collectNetworkInferfaceInformation()
        {
            List<NetworkAdapter> adapters = new List<NetworkAdapter>();

            IPGlobalProperties adapterProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            // With no interfaces the list is emptied, and scanForAdapters still adds loopback
            // afterwards.
            if (nics == null || nics.Length < 1)
            {
                this.m_adapters = adapters;
                return;
            }

            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.OperationalStatus == OperationalStatus.Up || adapter.OperationalStatus == OperationalStatus.Dormant)
                {
                    foreach (UnicastIPAddressInformation unicastIPAdressInformation in adapter.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 addresses produce entries, one per address, so a card with two
                        // IPv4 addresses yields two entries with the same mac and name.
                        if (unicastIPAdressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            NetworkAdapter oneTmpNetworkAdapter = new NetworkAdapter();
                            oneTmpNetworkAdapter.name = adapter.Description;
                            oneTmpNetworkAdapter.type = adapter.NetworkInterfaceType;
                            // For an interface without a hardware address this is an empty string,
                            // which makes SupportsPerUniverseAssignment false.
                            oneTmpNetworkAdapter.mac = adapter.GetPhysicalAddress().ToString();
                            oneTmpNetworkAdapter.macBytes = adapter.GetPhysicalAddress().GetAddressBytes();

                            oneTmpNetworkAdapter.ip = unicastIPAdressInformation.Address.ToString();
                            oneTmpNetworkAdapter.ipBytes = unicastIPAdressInformation.Address.GetAddressBytes();
                            if (unicastIPAdressInformation.IPv4Mask != null)
                            {
                                oneTmpNetworkAdapter.mask = unicastIPAdressInformation.IPv4Mask.ToString();
                                oneTmpNetworkAdapter.maskBytes = unicastIPAdressInformation.IPv4Mask.GetAddressBytes();
                            }
                            else
                            {
                                // Without a mask the entry is treated as a single host:
                                // SupportsBroadcast rejects this exact string, and the broadcast
                                // address works out to the IP itself.
                                oneTmpNetworkAdapter.mask = "255.255.255.255";
                                oneTmpNetworkAdapter.maskBytes = new byte[4] { 255, 255, 255, 255 };
                            }
                            oneTmpNetworkAdapter.broadcastIp = computeBroadcastIp(oneTmpNetworkAdapter.ipBytes, oneTmpNetworkAdapter.maskBytes);

                            // Addresses equal to Constants.IPv4DisabledValue are dropped only
                            // after the entry is fully built.
                            if (oneTmpNetworkAdapter.ip != Constants.IPv4DisabledValue)
                            {
                                adapters.Add(oneTmpNetworkAdapter);
                            }
                        }
                    }
                }
            }
            this.m_adapters = adapters;
        }

        private string computeBroadcastIp(byte[] ipByte, byte[] maskByte)
        {
            string o = "";
            for (int i = 0; i < 4; i++)
            {
                byte v = (byte)(~(maskByte[i]) | (ipByte[i]));
                o += v.ToString(CultureInfo.InvariantCulture);
                if (i < 3)
                {
                    o += ".";
                }
            }
            return o;
        }

        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Exceptions from the rescan or from AdaptersChange subscribers are swallowed. If
            // collection throws, m_adapters keeps the previous list.
            try
            {
                scanForAdapters();
            }
            catch
            {
            }
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            try
            {
                scanForAdapters();
            }
            catch
            {
            }
        }
    }
}
