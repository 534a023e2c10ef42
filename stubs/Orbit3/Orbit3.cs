// Stand-in for the Solartron.Orbit3 device library (the Orbit3 probe network and its interface),
// which no registry serves. Only the members that ReadOrbit3 calls.
// The network is a text file named by the environment variable ORBIT3_NETWORK, one module a line:
// ModuleID,ModuleType,DeviceType,UnitsOfMeasure,Reading (the reading in invariant culture).
// Every reading reads the file again, so that editing it changes the next reading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Solartron.Orbit3
{
    public enum eNetSpeed
    {
        LEVEL_1,
        LEVEL_6,
        LEVEL_7
    }

    public class OrbitServer
    {
        public bool Connected { get; set; }
        public OrbitNetworks Networks { get; private set; }

        public void Connect()
        {
            string path = Environment.GetEnvironmentVariable("ORBIT3_NETWORK");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("Orbit3 network file not found: " + path + " (ORBIT3_NETWORK)");
            }

            Networks = new OrbitNetworks(new OrbitNetwork(path));
            Connected = true;
        }

        public void Disconnect()
        {
            Connected = false;
        }
    }

    public class OrbitNetworks
    {
        private readonly List<OrbitNetwork> networks;

        internal OrbitNetworks(params OrbitNetwork[] _networks)
        {
            networks = new List<OrbitNetwork>(_networks);
        }

        public int Count { get { return networks.Count; } }
        public OrbitNetwork this[int index] { get { return networks[index]; } }
    }

    public class OrbitNetwork
    {
        internal readonly string path;

        internal OrbitNetwork(string _path)
        {
            path = _path;
            Modules = new OrbitModules(this);
        }

        public eNetSpeed NetSpeed { get; set; }
        public OrbitModules Modules { get; private set; }

        // Module lines of the file: ModuleID, ModuleType, DeviceType, UnitsOfMeasure, Reading
        internal List<string[]> readLines()
        {
            return File.ReadAllLines(path)
                .Where(line => line.Trim().Length > 0)
                .Select(line => line.Split(',').Select(field => field.Trim()).ToArray())
                .ToList();
        }

        internal static double readingOf(List<string[]> lines, string moduleID)
        {
            string[] fields = lines.FirstOrDefault(f => f[0] == moduleID);
            if (fields == null || fields.Length < 5)
            {
                throw new IOException("Orbit3 module " + moduleID + " does not answer");
            }
            return double.Parse(fields[4], CultureInfo.InvariantCulture);
        }
    }

    public class OrbitModules
    {
        private readonly OrbitNetwork network;
        private List<OrbitModule> modules = new List<OrbitModule>();

        internal OrbitModules(OrbitNetwork _network)
        {
            network = _network;
        }

        public int Count { get { return modules.Count; } }
        public OrbitModule this[int index] { get { return modules[index]; } }
        public OrbitReadBurstResults ReadBurstData { get; private set; }

        public void FindHotswapped()
        {
            modules = network.readLines()
                .Select((f, i) => new OrbitModule(network, f[0], f[1], f[2], f[3], i))
                .ToList();
        }

        public void ReadBurst()
        {
            List<string[]> lines = network.readLines();
            ReadBurstData = new OrbitReadBurstResults(
                modules.Select(m => OrbitNetwork.readingOf(lines, m.ModuleID)).ToArray());
        }

        // Puts the modules in order of RemapIndex; OrderBy keeps equal indexes in their order.
        public void ApplyRemap()
        {
            modules = modules.OrderBy(m => m.RemapIndex).ToList();
        }
    }

    public class OrbitModule
    {
        private readonly OrbitNetwork network;

        internal OrbitModule(OrbitNetwork _network, string moduleID, string moduleType, string deviceType,
            string unitsOfMeasure, int remapIndex)
        {
            network = _network;
            ModuleID = moduleID;
            ModuleType = moduleType;
            DeviceType = deviceType;
            UnitsOfMeasure = unitsOfMeasure;
            RemapIndex = remapIndex;
        }

        public string ModuleID { get; private set; }
        public string ModuleType { get; private set; }
        public string DeviceType { get; private set; }
        public string UnitsOfMeasure { get; private set; }
        public string ModuleName { get; set; }
        public int RemapIndex { get; set; }

        public double ReadingInUnits
        {
            get { return OrbitNetwork.readingOf(network.readLines(), ModuleID); }
        }
    }

    public class OrbitReadBurstResults
    {
        private readonly double[] readings;

        internal OrbitReadBurstResults(double[] _readings)
        {
            readings = _readings;
        }

        public int NumberOfModules { get { return readings.Length; } }

        public double GetReadingUOM(int index)
        {
            return readings[index];
        }
    }
}
