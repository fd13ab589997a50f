using FabulaTech.VSPK;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CatWPF.VSP
{
    /// <summary>
    /// Wraps FTVSPKControl. Every create and remove call is tried up to 10 times and blocks for
    /// DELAY_MS after a success, so callers must not run on a thread that cannot wait several
    /// seconds.
    /// </summary>
    public class FTVirtualSerialPortAPI : IVirtualSerialPortAPI
    {
        private FTVSPKControl ftvspkControl = new FTVSPKControl();
        /// <summary>
        /// Pause after each successful create or remove, so every call that succeeds takes at least
        /// 5 s.
        /// </summary>
        private const int DELAY_MS = 5000;

        public bool Init()
        {
            // Always returns true. An exception from Enable is not caught and reaches the caller.
            ftvspkControl.Enable(true);
            return true;
        }

        /// <summary>
        /// Create pair - the port numbers (COM1, COM2) have initially been tested to not exist
        /// </summary>
        /// <param name="port_num1">The number (without the "COM" prefix) of the port (if port name is COM1, then this is 1).</param>
        /// <param name="port_num2">The number (without the "COM" prefix) of the port.</param>
        public bool CreatePair(int port_num1, int port_num2)
        {
            // A pair needs two different numbers. Equal numbers are rejected before the driver is
            // touched.
            if (port_num1 == port_num2)
            {
                return false;
            }

            int n = 0;

            // Failed attempts are retried immediately, with no delay between them. After 10
            // exceptions the call returns false, and the last error is lost.
            while (n < 10)
            {
                try
                {
                    FTVSPKPair pair = new FTVSPKPair();
                    pair.PortNo1 = (uint)port_num1;
                    pair.PortNo2 = (uint)port_num2;
                    pair.BitrateEmulation = false;
                    pair.Pinout = default(FTVSPKSerialPinout);
                    pair.DtrToDcd = true;
                    pair.DtrToRi = false;

                    ftvspkControl.SetPairEx(ref pair);
                    Thread.Sleep(DELAY_MS);

                    return true;

                }
                catch (Exception)
                {
                    n += 1;
                }
                
            }

            return false;
        }

        /// <summary>
        /// Create a virtual serial port pair
        /// </summary>
        /// <param name="port1name">The name of the port ("COM1" or "COM11", etc)</param>
        /// <param name="port2name">The name of the port ("COM1" or "COM11", etc)</param>
        public bool CreatePair(string port1name, string port2name)
        {
            if (port1name == port2name)
            {
                return false;
            }

            int port1num = -1;

            // Replace is case-sensitive, so "COM7" gives 7 but "com7" fails to parse and the
            // method returns false. GetPairName uppercases the name first; this method does not.
            if (!Int32.TryParse(port1name.Replace("COM", ""), out port1num))
            {
                return false;
            }

            int port2num = -1;

            if (!Int32.TryParse(port2name.Replace("COM", ""), out port2num))
            {
                return false;
            }

            return CreatePair(port1num, port2num);
        }

        public string GetProcess(string comPortName)
        {
            string result = "";
            string vsp_number_str = comPortName.Replace("COM", string.Empty);
            int vsp_number = -1;

            // Names that do not parse, and numbers of zero or below, give an empty string without
            // querying the driver.
            if (int.TryParse(vsp_number_str, out vsp_number) && vsp_number > 0)
            {
                result = GetProcess((uint)vsp_number);
            }

            return result;
        }

        /// <summary>
        /// Get the process name for the give vsp number
        /// </summary>
        /// <param name="vsp_number">The number assocated with the virtual serial port (ie. COM1 = vsp_number is 1)</param>
        /// <returns>The Process name or an empty string if there is any problem.</returns>
        public string GetProcess(uint vsp_number)
        {
            string result = "";

            var vspManager = ftvspkControl;

            if (vspManager is null)
            {
                return result;
            }

            UInt32 pairs_length;

            try
            {
                // A failure to enumerate pairs gives an empty string.
                pairs_length = vspManager.EnumPairs();
            }
            catch (Exception)
            {
                return result;
            }

            FTVSPKPairInfo pairinfo = new FTVSPKPairInfo();
            UInt32 piPortNo1 = 0;
            UInt32 piPortNo2 = 0;
            Int32 pid = 0;


            // pid is not reset between iterations. It stays 0 until a pair containing the number
            // is found.
            for (uint n = 0; n < pairs_length; n++)
            {
                try
                {
                    vspManager.GetPair(n, ref piPortNo1, ref piPortNo2);
                }
                catch (Exception)
                {
                    // do nothing really
                    continue;
                }

                // The port may be either side of a pair. Pid1 belongs to the first port and Pid2
                // to the second.
                if (vsp_number == piPortNo1) // then this is the right pair
                {
                    try
                    {
                        vspManager.GetPairInfo(piPortNo1, piPortNo2, ref pairinfo);
                    }
                    catch (Exception)
                    {
                        // do nothing really
                        continue;
                    }

                    pid = (int)pairinfo.Pid1;
                }
                else if (vsp_number == piPortNo2)
                {
                    try
                    {
                        vspManager.GetPairInfo(piPortNo1, piPortNo2, ref pairinfo);
                    }
                    catch (Exception)
                    {
                        // do nothing really
                        continue;
                    }

                    pid = (int)pairinfo.Pid2;
                }

                // 0 and -1 mean no process holds the port. The first pair with a real pid ends the
                // search, even when the name lookup below fails.
                if (pid != 0 && pid != -1)
                {
                    try
                    {
                        // The process may exit between the driver query and this lookup. In that
                        // case the result stays empty.
                        result = Path.GetFileNameWithoutExtension(Process.GetProcessById(pid).ProcessName);
                    }
                    catch (Exception)
                    {
                        // do nothing really
                    }

                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Remove the virtual serial pair
        /// </summary>
        /// <param name="port1num">The number of the first port of the pair to remove</param>
        /// <param name="port2num">The number of the second port of the pair to remove</param>
        public bool RemovePair(int port1num, int port2num)
        {
            int n = 0;

            // Same retry scheme as CreatePair: up to 10 immediate attempts, then a 5 s pause after
            // a success.
            while (n < 10)
            {
                try
                {
                    ftvspkControl.RemovePair((uint)port1num, (uint)port2num);
                    Thread.Sleep(DELAY_MS);
                    return true;
                }
                catch (Exception)
                {
                    n += 1;
                }
            }

            return false;
        }

        public bool RemovePair(string port1name, string port2name)
        {
            // Removal goes ahead only if the driver reports port1name as the partner of port2name.
            // A wrong partner, an unpaired name or an enumeration failure returns false and
            // nothing is removed.
            string pair1 = GetPairName(port2name);

            if (port1name != pair1)
            {
                return false;
            }

            int port1num = -1;

            if (!Int32.TryParse(port1name.Replace("COM", ""), out port1num))
            {
                return false;
            }

            int port2num = -1;

            if (!Int32.TryParse(port2name.Replace("COM", ""), out port2num))
            {
                return false;
            }

            return RemovePair(port1num, port2num);
        }

        /// <summary>
        /// Remove all virtual port pairs
        /// </summary>
        public bool RemoveAll()
        {
            int n = 0;

            while (n < 10)
            {
                try
                {
                    ftvspkControl.RemoveAll();
                    Thread.Sleep(DELAY_MS);
                    return true;
                }
                catch (Exception)
                {
                    n += 1;
                }
            }

            return false;
        }

        public string GetPairName(string port_name)
        {
            if (port_name is null)
            {
                return null;
            }

            uint vsp_number;

            // Uppercasing lets "com5" and "COM5" both give 5. uint.TryParse rejects negative
            // numbers.
            if (!uint.TryParse(port_name.ToUpper().Replace("COM", ""), out vsp_number))
            {
                return null;
            }

            UInt32 pairs_length = 0;

            try
            {
                pairs_length = ftvspkControl.EnumPairs();
            }
            catch (Exception)
            {
                return null;
            }

            // Returns the other side of the first pair that contains the number. For example, if
            // COM5 is paired with COM105, "COM5" gives "COM105" and "COM105" gives "COM5".
            for (uint n = 0; n < pairs_length; n++)
            {
                UInt32 piPortNo1 = 0, piPortNo2 = 0;

                try
                {
                    ftvspkControl.GetPair(n, ref piPortNo1, ref piPortNo2);
                }
                catch (Exception)
                {
                    // Probably means the pairs changed while enumerating.
                    continue;
                }

                if (piPortNo1 == vsp_number)
                {
                    return "COM" + piPortNo2;
                }
                else if (piPortNo2 == vsp_number)
                {
                    return "COM" + piPortNo1;
                }
            }

            // Null means the port is in no pair, or the driver could not be queried.
            return null;
        }
    }
}
