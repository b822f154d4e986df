/*
 * Fills a device registry and a transaction queue with repeatable demo data. Both methods build
 * gateway keys through the same helper, so a transaction for index i targets the gateway seeded at
 * index i when the gateway counts match. Fixed Random seeds give the same sensor values and delays
 * on every run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ELM.Model.Devices;
using ELM.Model.Transactions;
namespace ELM.ViewModel.Devices
{
public static class FoundationDemoSeeder
{
private static readonly (ushort esta, string name)[] s_manufacturers = DeviceIdentityCatalog.Manufacturers;
private static readonly string[] s_models = DeviceIdentityCatalog.Models;

private static readonly string[] s_ops = { "Test Rear Drape", "DM Line Table", "Test Front Drape", "Hang Fixt", "DB Air Wall", "DM Line Rail" };

public static void SeedDevices(DeviceRegistry registry, int gatewayCount = 4, int devicesPerGateway = 50)
{
if (registry == null) return;
// A count below one is raised to one, so at least one gateway is always added.
if (gatewayCount < 1) gatewayCount = 1;
if (devicesPerGateway < 0) devicesPerGateway = 0;
var rng = new Random(12345);
// One serial counter is shared across all gateways, so each seeded device gets a distinct serial.
uint uidSerial = 1;
for (int g = 0; g < gatewayCount; g++)
{
demoGateway(g, out string ip, out string mac, out string label, out string key);
var man = s_manufacturers[g % s_manufacturers.Length];
bool gwRdm = true;
int gwPorts = 4;
int gwRdmDis = 0;
int perGw = devicesPerGateway;
// Indices 1 to 3 get fixed variants: index 1 has two ports and two RDM-disabled ports, index 2 has
// no ports, four RDM-disabled ports and no devices, and index 3 has no RDM, no ports and no
// devices.
switch (g)
{
case 1: gwPorts = 2; gwRdmDis = 2; break;
case 2: gwPorts = 0; gwRdmDis = 4; perGw = 0; break;
case 3: gwRdm = false; gwPorts = 0; gwRdmDis = 0; perGw = 0; break;
}
var gw = new Gateway(key)
{
Ip = ip,
MacAddress = mac,
ShortName = "DEMO-" + g,
LongName = label,
EstaCode = man.esta,
Oem = 0x1000 + g,
FirmwareVersion = "1." + g + ".0",
PortCount = gwPorts,
RdmCapable = gwRdm,
RdmDisabledPortCount = gwRdmDis,
Presence = GatewayPresence.Online,
LastSeenUtc = DateTime.UtcNow
};
// The gateway is registered before its devices are added.
registry.AddOrUpdateGateway(gw);


var batch = new List<Device>(perGw);
for (int i = 0; i < perGw; i++)
{
var m = s_manufacturers[(g + i) % s_manufacturers.Length];
var uid = new RdmUid(m.esta, uidSerial++);
// The footprint cycles from 3 to 8, and the address is 1 + (i * fp) % 500; for i = 4 that gives fp
// = 7 and address 29.
int fp = 3 + (i % 6);
int addr = 1 + ((i * fp) % 500);
// Each gateway spreads its devices over four universes, so gateway 1, device 6 lands on universe 4
// + 2 = 6.
var d = new Device(uid)
{
GatewayKey = key,
ManufacturerLabel = m.name,
ModelName = s_models[(g + i) % s_models.Length],
ModelId = (ushort)(100 + (i % 20)),
Label = "Device " + g + "-" + i,
Personality = 1 + (i % 3),
PersonalityCount = 3,
DmxAddress = addr,
DmxFootprint = fp,
Universe = (g * 4) + (i % 4),
Presence = DevicePresence.Online,
LastSeenUtc = DateTime.UtcNow
};
d.UpdateSensors(new[]
{
new SensorReading((byte)0, "Temperature", (short)(38 + rng.Next(0, 8)), 20, 80, 1, DateTime.UtcNow, 0, 100, 15, 45, 0, true),
new SensorReading((byte)1, "Voltage", (short)(229 + rng.Next(0, 3)), 200, 260, 2, DateTime.UtcNow, 0, 300, 210, 250, 0, true),
new SensorReading((byte)2, "Current", (short)(150 + rng.Next(0, 60)), 0, 5000, 5, DateTime.UtcNow, 0, 5000, 0, 1000, 0x02, true),
new SensorReading((byte)3, "Lamp Hours", (short)(410 + rng.Next(0, 30)), 0, 800, 10, DateTime.UtcNow, 0, 800, 0, 600, 0, true),
});
batch.Add(d);
}
registry.AddOrUpdateRange(batch);
}
}
public static void EnqueueFakeTransactions(TransactionQueue queue, int count = 50, int gatewayCount = 4)
{
if (queue == null) return;
if (count < 0) count = 0;
if (gatewayCount < 1) gatewayCount = 1;
var rng = new Random(987);
for (int i = 0; i < count; i++)
{
demoGateway(i % gatewayCount, out _, out _, out _, out string key);
string op = s_ops[i % s_ops.Length];
// Every seventh transaction, starting with #0, fails on its first attempt, and each delay is 20 to
// 79 ms.
int fail = (i % 7 == 0) ? 1 : 0;
var delay = TimeSpan.FromMilliseconds(20 + rng.Next(0, 60));
queue.Enqueue(new DelayTransaction(op + " #" + i, key, delay, fail));
}
}
private static void demoGateway(int i, out string ip, out string mac, out string label, out string key)
{
ip = "10.0.0." + (10 + i);
mac = string.Format(CultureInfo.InvariantCulture, "02:00:00:00:00:0{0}", i);
label = "Demo Gateway " + i;
key = Gateway.MakeKey(ip, label);
}
}
}
