using System.IO;
using System.Runtime.CompilerServices;
using SOLNOTEC.Support;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.PowerView.Tests
{
    /// <summary>Points the settings at this machine before any test runs</summary>
    internal static class TestSetup
    {
        /// <summary>DNS-SD goes to a loopback broadcast endpoint where the hub stand-ins answer</summary>
        internal const string mdns = "127.255.255.255:53531";

        [ModuleInitializer]
        internal static void init()
        {
            SOLNOTECMdns.Endpoint = mdns;
            SOLNOTECFileFlag.Folder = Path.Combine(Path.GetTempPath(), "solnotec-tests-" + System.Environment.ProcessId);
        }
    }
}
