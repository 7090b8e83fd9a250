// Runs the driver against the stand-in unit: dotnet run --project example [model], e.g. E4100
// for an encoder; a D4100 decoder when none is given.
using System;
using System.Linq;
using System.Threading.Tasks;
using BrivoLin;
using Stubs;

var unit = new StandInUnit(args.Length > 0 ? args[0] : "D4100");
var driver = new VisionarySolutionsSeries4Driver(unit);

// Reflection lists every public property of the event's arguments, so this one printer serves all
// eleven events below without knowing their types.
void Show(string name, EventArgs e) =>
    Console.WriteLine($"{name}: " + string.Join(", ", e.GetType().GetProperties().Select(p => $"{p.Name}={p.GetValue(e)}")));

// Handlers go on before Register, which reports the unit's state as events, so that first report
// is printed too.
driver.DeviceChanged += (_, e) => Show("DeviceChanged", e);
driver.IpChanged += (_, e) => Show("IpChanged", e);
driver.IrChanged += (_, e) => Show("IrChanged", e);
driver.GpioChanged += (_, e) => Show("GpioChanged", e);
driver.AudioChanged += (_, e) => Show("AudioChanged", e);
driver.AudioInfoChanged += (_, e) => Show("AudioInfoChanged", e);
driver.StreamChanged += (_, e) => Show("StreamChanged", e);
driver.UsbChanged += (_, e) => Show("UsbChanged", e);
driver.VideoChanged += (_, e) => Show("VideoChanged", e);
driver.VideoTimingChanged += (_, e) => Show("VideoTimingChanged", e);
driver.VideoWallChanged += (_, e) => Show("VideoWallChanged", e);

driver.Register();
// Replies come back on another thread, so the pause gives the registration traffic time to arrive
// before the commands start.
await Task.Delay(1000);

Console.WriteLine($"SendCecCommand(\"4004\") -> {await driver.SendCecCommand("4004")}");
Console.WriteLine($"SetOsdText(\"Hello\") -> {await driver.SetOsdText("Hello")}");
Console.WriteLine($"SetOsdText(\"\") -> {await driver.SetOsdText("")}");
Console.WriteLine($"SendIr(\"0000 006D 0022\") -> {await driver.SendIr("0000 006D 0022")}");
Console.WriteLine($"SetGpioOut(1, true) -> {await driver.SetGpioOut(1, true)}");
Console.WriteLine($"SetHostIpAddress(\"127.0.0.5\") -> {await driver.SetHostIpAddress("127.0.0.5")}");
Console.WriteLine($"SetHostIpAddress(\"not an address\") -> {await driver.SetHostIpAddress("not an address")}");
Console.WriteLine($"SetHostIpAddress(\"\") -> {await driver.SetHostIpAddress("")}");
Console.WriteLine($"ActivateVideoWall(3, 2, 3, 1) -> {await driver.ActivateVideoWall(3, 2, 3, 1)}");
Console.WriteLine($"DeactivateVideoWall() -> {await driver.DeactivateVideoWall()}");

Console.WriteLine("Polling for 6 s");
// Polling runs only for the six-second wait and is turned off before Unregister.
driver.EnablePolling();
await Task.Delay(6000);
driver.DisablePolling();
driver.Unregister();
Console.WriteLine($"Driver: {driver}");
