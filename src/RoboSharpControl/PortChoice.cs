/*
 * Builds the list of serial ports offered to the user, each with a display caption. Device names
 * are read from WMI Win32_PnPEntity entries whose name contains "(COM" and are mapped by port
 * name. They are then paired with SerialPort.GetPortNames; a port without a match shows its bare
 * name. Score ranks the ports so likely robot boards sort first, with the port name breaking ties.
 * The Is* helpers test the caption text built here.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RoboSharpControl {
    internal sealed class PortChoice
    {
        public string PortName;
        public string Caption;

        public override string ToString()
        {
            return Caption;
        }

        public static List<PortChoice> List()
        {
            // Keys are case-insensitive so that a WMI name's port matches the name GetPortNames
            // returns. A later device with the same port overwrites an earlier one.
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // WMI failures are ignored, and captions then fall back to port names.
            try
            {
                using (System.Management.ManagementObjectSearcher search =
                    new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                {
                    foreach (System.Management.ManagementObject obj in search.Get())
                    {
                        string name = obj["Name"] as string;
                        if (String.IsNullOrEmpty(name))
                            continue;
                        // Pulls the port name out of the parentheses; for example, "Serial Device
                        // (COM5)" is stored under the key COM5.
                        Match m = Regex.Match(name, @"\((COM\d+)\)");
                        if (m.Success)
                            names[m.Groups[1].Value] = name;
                    }
                }
            }
            catch
            {
            }

            List<PortChoice> list = new List<PortChoice>();
            string[] ports = SerialPort.GetPortNames();
            Array.Sort(ports, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < ports.Length; i++)
            {
                PortChoice item = new PortChoice();
                item.PortName = ports[i];
                if (names.ContainsKey(ports[i]))
                    item.Caption = names[ports[i]];
                else
                    item.Caption = ports[i];
                // COM20 gets a "MEG UART " prefix unless its caption already contains MEG, so a
                // bare "COM20" becomes "MEG UART COM20".
                if (String.Equals(item.PortName, "COM20", StringComparison.OrdinalIgnoreCase) &&
                    item.Caption.IndexOf("MEG", StringComparison.OrdinalIgnoreCase) < 0)
                    item.Caption = "MEG UART " + item.Caption;
                list.Add(item);
            }
            list.Sort(CompareRobotFirst);
            return list;
        }

        /// <summary>
        /// Matches case-insensitive caption substrings, so any device name containing A743 also
        /// counts.
        /// </summary>
        public static bool IsRobot743(PortChoice item)
        {
            if (item == null)
                return false;
            if (item.Caption.IndexOf("Robot743", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (item.Caption.IndexOf("A743", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        public static bool IsRobot407(PortChoice item)
        {
            if (item == null)
                return false;
            if (item.Caption.IndexOf("Robot407", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (item.Caption.IndexOf("A407", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        public static bool IsCh340(PortChoice item)
        {
            if (item == null)
                return false;
            return item.Caption.IndexOf("CH340", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Lower scores sort first: COM20 0, Robot743/A743 captions 10, COM14 12, CH340 captions
        /// 40, all other ports 50, and Robot407 captions 80. The checks run in this order, so COM20
        /// with a CH340 caption still scores 0.
        /// </summary>
        public static int Score(PortChoice item)
        {
            string caption = item.Caption;
            if (String.Equals(item.PortName, "COM20", StringComparison.OrdinalIgnoreCase))
                return 0;
            if (IsRobot743(item))
                return 10;
            if (String.Equals(item.PortName, "COM14", StringComparison.OrdinalIgnoreCase))
                return 12;
            if (caption.IndexOf("Robot407", StringComparison.OrdinalIgnoreCase) >= 0)
                return 80;
            if (IsCh340(item))
                return 40;
            return 50;
        }

        /// <summary>
        /// Ties are broken by an ordinal, case-insensitive port name comparison, so COM10 sorts
        /// before COM9.
        /// </summary>
        private static int CompareRobotFirst(PortChoice left, PortChoice right)
        {
            int result = Score(left).CompareTo(Score(right));
            if (result != 0)
                return result;
            return String.Compare(left.PortName, right.PortName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
