// Stand-in for the Hardware.Info library (not served by any package registry). It holds only the
// members that ZaldaDor.MachineToken calls, and fills them from this machine: /proc/cpuinfo where
// it can be read (one CPU per "physical id", one core per logical processor), otherwise one CPU
// with Environment.ProcessorCount cores.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Hardware.Info
{
    public class CpuCore
    {
    }

    public class CPU
    {
        public List<CpuCore> CpuCoreList { get; } = new List<CpuCore>();
    }

    public class HardwareInfo
    {
        public List<CPU> CpuList { get; private set; } = new List<CPU>();

        public void RefreshCPUList()
        {
            var cpus = new SortedDictionary<string, CPU>();
            try
            {
                // Each logical processor is one blank-line separated block of /proc/cpuinfo.
                foreach (string block in File.ReadAllText("/proc/cpuinfo").Split("\n\n"))
                {
                    var fields = block.Split('\n').Select(line => line.Split(':', 2)).Where(pair => pair.Length == 2)
                        .ToLookup(pair => pair[0].Trim(), pair => pair[1].Trim());
                    if (!fields.Contains("processor"))
                        continue;
                    string physicalid = fields["physical id"].FirstOrDefault() ?? "0";
                    if (!cpus.ContainsKey(physicalid))
                        cpus[physicalid] = new CPU();
                    cpus[physicalid].CpuCoreList.Add(new CpuCore());
                }
            }
            catch
            {
                cpus.Clear();
            }
            if (cpus.Count == 0)
            {
                cpus["0"] = new CPU();
                cpus["0"].CpuCoreList.AddRange(Enumerable.Range(0, Environment.ProcessorCount).Select(i => new CpuCore()));
            }
            CpuList = cpus.Values.ToList();
        }
    }
}
