/*
 * Receives N1MM-style XML spot messages as text from a port connection and turns each one into a
 * radio spot request or a spot removal. Incoming text has its line breaks stripped and is added to
 * a buffer. TokenizeBuffer then cuts out every complete element ending in </spot> and puts it on
 * the shared CommandQueue, leaving any partial element for the next event. ProcessCommand and
 * TestCommand both hand one element to ParseXMLSpots, and neither sends a reply. The spot's
 * priority and color come from its status fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Documents;
using System.Xml;
using System.Xml.Linq;

using log4net;

using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

using CatWPF.ViewModels;
using System.Windows.Resources;

namespace CatWPF.Ports
{
    class N1MMSpotPort : PortBase, IPort, IDisposable
    {
        /// <summary>
        /// Subscribes only when a connection is given. The lifetime is kept in the base class and
        /// copied onto every spot this port creates.
        /// </summary>
        public N1MMSpotPort(IPortCommunication port_comm,
            IMainViewModel mainViewModel, ILog logger, int lifetimeSeconds, string name = "")
            : base(mainViewModel, logger, name)
        {
            _portComm = port_comm;

            LifetimeSeconds = lifetimeSeconds;

            if (_portComm != null)
            {
                _portComm.PortDataReceived += new PortCommunication.PortDataReceivedEventHandler(_portComm_PortDataReceived);
            }
        }

        /// <summary>
        /// Removing a fresh delegate works because delegates compare equal when their target and
        /// method match.
        /// </summary>
        public void Dispose()
        {
            if (_portComm != null)
            {
                _portComm.PortDataReceived -= new PortCommunication.PortDataReceivedEventHandler(_portComm_PortDataReceived);
            }
        }

        /// <summary>
        /// The old connection must be unsubscribed before base.PortComm replaces and closes it.
        /// Otherwise it could keep feeding this handler.
        /// </summary>
        public override IPortCommunication PortComm
        {
            get { return _portComm; }
            set
            {
                if (_portComm != null)
                {
                    _portComm.PortDataReceived -= new PortCommunication.PortDataReceivedEventHandler(_portComm_PortDataReceived);
                }

                base.PortComm = value;

                if (_portComm != null)
                {
                    _portComm.PortDataReceived += new PortCommunication.PortDataReceivedEventHandler(_portComm_PortDataReceived);
                }
            }
        }

        /// <summary>
        /// Holds text received but not yet closed by a &lt;/spot&gt; terminator. It persists across
        /// events so that an element split over several reads is joined.
        /// </summary>
        private StringBuilder _dataBuffer = new StringBuilder();

        private void _portComm_PortDataReceived(string port_data)
        {
            // _lockObj is static in PortBase, so this lock serializes data handling across all
            // port instances, not just this one.
            lock (_lockObj)
            {
                // The raw text is logged before any line breaks are removed.
                OnDataReceived(port_data);

                // Removing CR and LF puts every queued element on one line, and a line break can
                // never split the terminator.
                port_data = port_data.Replace("\r", "");
                port_data = port_data.Replace("\n", "");

                _dataBuffer.Append(port_data);

                List<string> tokens = TokenizeBuffer(_dataBuffer);

                foreach (string token in tokens)
                {
                    CommandQueue.Instance.AddItem(new CommandQueueItem(this, token));
                }
            }
        }

        /// <summary>
        /// Example: the buffer "&lt;spot&gt;A&lt;/spot&gt;&lt;spot&gt;B" has the terminator at 7.
        /// The token is the first 14 characters, "&lt;spot&gt;A&lt;/spot&gt;", and those characters
        /// are removed. The next search finds nothing, so "&lt;spot&gt;B" stays in the buffer for
        /// later.
        /// </summary>
        private List<string> TokenizeBuffer(StringBuilder buffer)
        {
            List<string> tokens = new List<string>();

            string buffer_str = buffer.ToString();

            int pos = 0;

            do
            {
                pos = buffer_str.IndexOf("</spot>");

                if (pos < 0) // does not contain, break out
                {
                    break;
                }

                // A terminator at position 0 has nothing before it, so it is dropped without
                // producing a token.
                if (pos > 0)
                {
                    string token = buffer_str.Substring(0, pos + "</spot>".Length); // include terminator character
                    tokens.Add(token);
                }

                // The local copy and the builder are trimmed by the same length so that later
                // searches on the copy match what remains in the builder.
                buffer_str = buffer_str.Remove(0, pos + "</spot>".Length); // include terminator character
                buffer.Remove(0, pos + "</spot>".Length); // include terminator character
            } while (pos >= 0);

            return tokens;
        }

        public void ProcessCommand(string command)
        {
            private_ProcessCommand(command);
        }

        public string TestCommand(string command)
        {
            return private_ProcessCommand(command);
        }

        /// <summary>
        /// Only XmlException is caught, so malformed or partial XML is ignored silently. The result
        /// is always empty.
        /// </summary>
        private string private_ProcessCommand(string command)
        {
            try
            {
                ParseXMLSpots(command);
            }
            catch (XmlException)
            {
                ; // catch any incomplete xml
            }

            return "";
        }

        private void ParseXMLSpots(string command)
        {
            // Elements is called on the document, so only a root element named "spot" matches. Any
            // other root leaves spot_element null.
            XElement spot_element = XDocument.Parse(command).Elements("spot").FirstOrDefault();
            if (spot_element == null)
            {
                return;
            }

            XElement dxcall_element = spot_element.Elements("dxcall").FirstOrDefault();
            if(dxcall_element == null)
            {
                return;
            }
            string dxcall = dxcall_element.Value;
            if (dxcall== null)
            {
                return;
            }
            dxcall = dxcall.Trim();

            // get the frequency

            XElement frequency_element = spot_element.Elements("frequency").FirstOrDefault();

            // The frequency is parsed with the invariant culture, and a missing element gives
            // null, which makes TryParse fail. Example: "14025.5" kHz becomes 14.0255 MHz below.
            if(!double.TryParse(frequency_element?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double freq_khz))
            {
                return;
            }

            double freq_mhz = freq_khz * .001;

            
            // is it a delete spot?
            XElement action_element = spot_element.Elements("action").FirstOrDefault();
            
            // A delete action removes the spot matching the call and frequency and creates
            // nothing. Any other action value, or none, falls through to creating a spot.
            if(action_element?.Value == "delete")
            {
                _mainViewModel?.RadioViewModel?.Radio?.RemoveSpot(dxcall, freq_mhz);
                return;
            }
            

            Flex.Smoothlake.FlexLib.Spot spot = new Flex.Smoothlake.FlexLib.Spot();
            spot.Callsign = dxcall;
            spot.RXFrequency = freq_mhz;

            XElement stationname_element = spot_element.Elements("StationName").FirstOrDefault();
            if (stationname_element != null)
            {
                // The station name is shown as the source with the prefix "N1MM-", so "RUN1"
                // becomes "N1MM-RUN1".
                spot.Source = "N1MM-" + stationname_element.Value.Trim();
            }

            XElement spottercall_element = spot_element.Elements("spottercall").FirstOrDefault();
            if (spottercall_element != null)
            {
               spot.SpotterCallsign = spottercall_element.Value.Trim();
            }

            XElement comment_element = spot_element.Elements("comment").FirstOrDefault();
            if (comment_element != null)
            {
                spot.Comment = comment_element.Value.Trim();
            }

            XElement status_element = spot_element.Elements("status").FirstOrDefault();
            string status = status_element?.Value.Trim();
            XElement statuslist_element = spot_element.Elements("statuslist").FirstOrDefault();
            string statuslist = statuslist_element?.Value.Trim();

            bool is_preferred_spotter = false;

            // This is a substring test on the whole status list. A preferred spotter overrides the
            // status switch below.
            if (statuslist != null && statuslist.Contains("preferred_spotter"))
            {
                is_preferred_spotter = true;
            }

            if (is_preferred_spotter)
            {
                spot.Priority = 1;
                spot.Color = "#FFFF0000";
            }
            else
            {
                // A null or unrecognized status goes to default. Matches are exact and
                // case-sensitive after trimming.
                switch (status)
                {
                    case "dupe":
                        spot.Priority = 5;
                        spot.Color = "#FFDBDBDB";
                        break;
                    case "single mult":
                        spot.Priority = 3;
                        spot.Color = "#FFFF7272";
                        break;
                    case "double mult":
                        spot.Priority = 2;
                        spot.Color = "#FF00FF00";
                        break;
                    case "new qso":
                        spot.Priority = 4;
                        spot.Color = "#FF52A9FF";
                        break;
                    default:
                        spot.Priority = 4;
                        spot.Color = "#FFDBDBDB";
                        break;
                }
            }

            XElement timestamp_element = spot_element.Elements("timestamp").FirstOrDefault();

            // The time must match the format exactly. AssumeUniversal without AdjustToUniversal
            // reads the time as UTC and returns it converted to local time. If parsing fails,
            // Timestamp keeps the Spot's default.
            if(DateTime.TryParseExact(timestamp_element?.Value,
                "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime timestamp))
            {
                spot.Timestamp = timestamp;
            }

            spot.LifetimeSeconds = this.LifetimeSeconds;

            // If any link in the chain is null, the spot is dropped with no error.
            _mainViewModel?.RadioViewModel?.Radio?.RequestSpot(spot);
        }
    }
}
