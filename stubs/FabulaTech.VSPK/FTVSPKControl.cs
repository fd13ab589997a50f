// Stands in for the FabulaTech virtual serial port kit: the driver's pair table is kept in memory, no device is made.
using System;
using System.Collections.Generic;

namespace FabulaTech.VSPK
{
    public struct FTVSPKSerialPinout
    {
    }

    public struct FTVSPKPair
    {
        public uint PortNo1;
        public uint PortNo2;
        public bool BitrateEmulation;
        public FTVSPKSerialPinout Pinout;
        public bool DtrToDcd;
        public bool DtrToRi;
    }

    public struct FTVSPKPairInfo
    {
        /// <summary>Process that has the first/second port open (0: none).</summary>
        public uint Pid1;
        public uint Pid2;
    }

    public class FTVSPKControl
    {
        // One table for the machine, as the driver has.
        private static readonly List<FTVSPKPair> _pairs = new List<FTVSPKPair>();
        private static bool _enabled;

        public void Enable(bool enable)
        {
            lock (_pairs) _enabled = enable;
        }

        /// <summary>
        /// The pair's wiring options are stored but nothing acts on them, whereas the kit's driver
        /// creates the two ports with those settings.
        /// </summary>
        public void SetPairEx(ref FTVSPKPair pair)
        {
            lock (_pairs)
            {
                CheckEnabled();
                if (pair.PortNo1 == pair.PortNo2) throw new ArgumentException("A pair needs two different ports");
                foreach (FTVSPKPair p in _pairs)
                    if (p.PortNo1 == pair.PortNo1 || p.PortNo2 == pair.PortNo1 || p.PortNo1 == pair.PortNo2 || p.PortNo2 == pair.PortNo2)
                        throw new InvalidOperationException("COM" + p.PortNo1 + "/COM" + p.PortNo2 + " already uses one of these ports");
                _pairs.Add(pair);
            }
        }

        public uint EnumPairs()
        {
            lock (_pairs)
            {
                CheckEnabled();
                return (uint)_pairs.Count;
            }
        }

        public void GetPair(uint index, ref uint portNo1, ref uint portNo2)
        {
            lock (_pairs)
            {
                CheckEnabled();
                if (index >= _pairs.Count) throw new ArgumentOutOfRangeException(nameof(index));
                portNo1 = _pairs[(int)index].PortNo1;
                portNo2 = _pairs[(int)index].PortNo2;
            }
        }

        public void GetPairInfo(uint portNo1, uint portNo2, ref FTVSPKPairInfo info)
        {
            lock (_pairs)
            {
                CheckEnabled();
                Find(portNo1, portNo2);
                info = new FTVSPKPairInfo(); // no process can open an in-memory port
            }
        }

        public void RemovePair(uint portNo1, uint portNo2)
        {
            lock (_pairs)
            {
                CheckEnabled();
                _pairs.RemoveAt(Find(portNo1, portNo2));
            }
        }

        public void RemoveAll()
        {
            lock (_pairs)
            {
                CheckEnabled();
                _pairs.Clear();
            }
        }

        private static int Find(uint portNo1, uint portNo2)
        {
            int i = _pairs.FindIndex(p => (p.PortNo1 == portNo1 && p.PortNo2 == portNo2) || (p.PortNo1 == portNo2 && p.PortNo2 == portNo1));
            if (i < 0) throw new InvalidOperationException("No pair COM" + portNo1 + "/COM" + portNo2);
            return i;
        }

        private static void CheckEnabled()
        {
            if (!_enabled) throw new InvalidOperationException("The virtual serial port driver is not enabled");
        }
    }
}
