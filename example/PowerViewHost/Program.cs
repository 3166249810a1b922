// Example host: does Crestron Home's part for trying the driver. It creates the platform with stand-in
// creation args and resources, applies the configuration (GroupId = hub address(es), Interval = poll
// seconds), says the system has started, prints each paired device and each state change, and hands typed
// commands to the paired extensions as Crestron Home would.
//   dotnet run --project example/PowerViewHost -- GROUPID [INTERVAL]
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.PowerView.Platform;

namespace PowerViewHost
{
    /// <summary>
    /// Keeps one piece of state, the list of paired devices. The pairing event fills it on whatever
    /// thread raises that event, and the command loop reads it, so every access locks the list.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Pairing order gives each device its 1-based number, which list prints and which every
        /// device command takes as N.
        /// </summary>
        private static readonly List<PairedDeviceEventArgs> paired = new List<PairedDeviceEventArgs>();

        private static int Main(string[] args)
        {
            // Exit code 2 means GROUPID is missing, and nothing is created.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: PowerViewHost GROUPID [INTERVAL]");
                return 2;
            }
            // The keys are the platform's configuration item names, and Interval defaults to 60
            // when absent. A non-numeric second argument makes long.Parse throw here, before any
            // platform exists. The apply command keeps and re-sends this same dictionary.
            var values = new Dictionary<string, DriverEntityValue?>
            {
                { "GroupId", new DriverEntityValue(args[0]) },
                { "Interval", new DriverEntityValue(args.Length > 1 ? long.Parse(args[1]) : 60L) }
            };
            var resources = new DriverImplementationResources();
            // The handler is attached before the platform is created and the system started,
            // because a pairing raised before subscription would not be printed.
            resources.PairedDeviceAdded += (sender, e) =>
            {
                int n;
                // n is taken inside the lock, so the printed number matches the device's place in
                // the list even when two pairings arrive together.
                lock (paired) { paired.Add(e); n = paired.Count; }
                // The line below casts every paired device to CPLLCSDKPlatformExtension. Its
                // closure captures n and e, so each later published change is printed with that
                // device's number and name.
                Console.WriteLine($"[{n}] paired {e.Name} ({e.Id}) as {e.UxCategory}");
                ((CPLLCSDKPlatformExtension)e.Device).onPublished += (key, value) => Console.WriteLine($"[{n}] {e.Name}: {key} = {value}");
            };
            // The platform is disposed when the loop ends, whether on quit or at end of input.
            using (var platform = new Platform(new DriverControllerCreationArgs("example", "powerview"), resources))
            {
                // Configuration is applied before StartSystem, the same order the platform tests
                // use.
                apply(platform, values);
                resources.StartSystem();
                Console.WriteLine("commands: list, open N, close N, position N P, stop N, tilt N P, scene N, apply, quit");
                string line;
                // ReadLine returns null at end of input. A line equal to quit after trimming also
                // ends the loop.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // Splitting on spaces and tabs with RemoveEmptyEntries turns "position  2 40"
                    // into three words. Any exception from one command, such as a bad number, is
                    // printed and reading continues.
                    try { command(platform, values, line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)); }
                    catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
                }
            }
            return 0;
        }

        /// <summary>Applies the values through the configuration controller and prints any item errors</summary>
        private static void apply(Platform platform, Dictionary<string, DriverEntityValue?> values)
        {
            // Null means no item was rejected. Otherwise Errors maps each item key to its message.
            var errors = platform.ConfigurationController.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.ApplyAllValues, "Platform", values);
            if (errors != null)
                foreach (var error in errors.Errors) Console.WriteLine($"configuration error on {error.Key}: {error.Value}");
        }

        /// <summary>Runs one typed command</summary>
        private static void command(Platform platform, Dictionary<string, DriverEntityValue?> values, string[] words)
        {
            if (words.Length == 0) return;
            if (words[0] == "list")
            {
                // The printed numbers are 1-based positions in pairing order, the same N the other
                // commands take.
                lock (paired) for (var i = 0; i < paired.Count; i++) Console.WriteLine($"[{i + 1}] {paired[i].Name} ({paired[i].Id}) {paired[i].UxCategory}");
                return;
            }
            if (words[0] == "apply") { apply(platform, values); return; }
            object device;
            // device stays null when N is missing, not an integer, or outside 1..Count. With six
            // paired, "open 7" and "open 0" both reach the default message.
            lock (paired) device = words.Length > 1 && int.TryParse(words[1], out var n) && n >= 1 && n <= paired.Count ? paired[n - 1].Device : null;
            // The as-casts leave shade or button null for the other kind of device, so "open" on a
            // scene button also falls to default.
            var shade = device as CPLLCSDKPairedShade;
            var button = device as CPLLCSDKPairedButton;
            // percent is parsed for any command with a third word, so "open 1 x" throws
            // FormatException even though open ignores it. The loop prints that error.
            var percent = words.Length > 2 ? int.Parse(words[2]) : 0;
            // Each case's when-guard needs the right kind of device, and position and tilt also
            // need a third word. A failed guard falls to default, not to another case.
            switch (words[0])
            {
                case "open" when shade != null: shade.setOpen(); break;
                case "close" when shade != null: shade.setClose(); break;
                case "stop" when shade != null: shade.setStop(); break;
                case "position" when shade != null && words.Length > 2: shade.setPosition(percent); break;
                case "tilt" when shade != null && words.Length > 2: shade.setTiltPosition(percent); break;
                case "scene" when button != null: button.setPress(); break;
                default: Console.WriteLine("unknown command or device number; try list"); break;
            }
        }
    }
}
