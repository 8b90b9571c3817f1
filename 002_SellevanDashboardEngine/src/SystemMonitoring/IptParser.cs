using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>Reads <c>ipt -p:0</c> — the device's IP table.</summary>
    /// <remarks>
    /// Column positions come from the header rather than from fixed offsets.
    /// A row that cannot be read makes the whole output untrusted: a partly
    /// filled device list is worse than an unknown one.
    /// </remarks>
    public sealed class IptParser : ICommandOutputParser
    {
        /// <summary>The program slot the IP table is asked for.</summary>
        public const int ProgramSlot = 0;
        public const string CommandText = "ipt -p:0";

        public string Command { get { return CommandText; } }

        private const string CipId         = "CIP_ID";
        private const string TypeColumn    = "Type";
        private const string StatusColumn  = "Status";
        private const string DevIdColumn   = "DevID";
        private const string PortColumn    = "Port";
        private const string AddressColumn = "IP Address/SiteName";
        private const string RoomColumn    = "RoomId";
        private const string NoRoom        = "Not Specified";

        private static readonly Regex Title       = ConsoleText.Line(@"^\s*IP\s+Table\b");
        private static readonly Regex HeaderStart = ConsoleText.Line(@"^\s*CIP_ID\b");
        private static readonly Regex Ipv4        = new Regex(@"^\d{1,3}(?:\.\d{1,3}){3}$", RegexOptions.CultureInvariant);

        public bool TryApply(string output, ISystemValues values)
        {
            List<Column> columns = null;
            List<NetworkDevice> devices = new List<NetworkDevice>();
            foreach (string line in ConsoleText.Lines(output))
            {
                // Blank lines and the title are skipped both before and after the header, so they
                // never count as rows.
                if (line.Trim().Length == 0 || Title.IsMatch(line))
                {
                    continue;
                }
                if (columns == null)
                {
                    // Lines before the header are ignored, whatever they say.
                    if (HeaderStart.IsMatch(line))
                    {
                        columns = ReadHeader(line);
                        if (columns == null)
                        {
                            return false;
                        }
                    }
                    continue;
                }

                // From the header on, every non-blank line must be a row; one unreadable row fails
                // the whole output.
                NetworkDevice device = ReadRow(line, columns);
                if (device == null)
                {
                    return false;
                }
                devices.Add(device);
            }

            // Output with no header at all is a failure, unlike a header with no rows.
            if (columns == null)
            {
                return false;
            }
            // An empty table is a fact (nothing connected), not a failure: the
            // older values are cleared rather than left describing hardware
            // that has gone away.
            values.NetworkDevices = devices;
            return true;
        }

        private static List<Column> ReadHeader(string line)
        {
            string[] names = new string[]
            {
                CipId, TypeColumn, StatusColumn, DevIdColumn, PortColumn, AddressColumn, RoomColumn
            };
            List<Column> columns = new List<Column>();
            int from = 0;
            foreach (string name in names)
            {
                // Each name is searched only after the previous one, so the columns are found in
                // this order and a name cannot match inside an earlier header.
                int at = line.IndexOf(name, from, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                {
                    // Trailing columns may be missing as long as the first
                    // three were found.
                    if (columns.Count >= 3)
                    {
                        break;
                    }
                    return null;
                }
                columns.Add(new Column { Name = name, Start = at, End = int.MaxValue });
                // The search resumes after the whole name just found.
                from = at + name.Length;
            }
            // Each column ends where the next begins; the last keeps int.MaxValue, meaning "to end
            // of line".
            for (int i = 0; i < columns.Count - 1; i++)
            {
                columns[i].End = columns[i + 1].Start;
            }
            // Each value is read starting where the previous column ends, so
            // no text between two headers is lost.
            for (int i = 1; i < columns.Count; i++)
            {
                // Moving each start back to the previous end lets a value that starts left of its
                // header, such as a right-aligned number, still be read whole. For headers at 0, 8
                // and 14, the second column reads from 6 when the first ends at 6, i.e. its start
                // moves from 8 to where the first's text stops.
                columns[i].Start = columns[i - 1].End;
            }
            // The first column always starts at the line's beginning, so leading spaces before
            // CIP_ID do not shift it.
            columns[0].Start = 0;
            return columns;
        }

        private static NetworkDevice ReadRow(string line, IList<Column> columns)
        {
            string ipId = Cell(line, columns, CipId);
            // An empty or non-hex IP ID marks the row unreadable; All is true on an empty string,
            // so the null check is what rejects a blank cell.
            if (ipId == null || !ipId.All(Uri.IsHexDigit))
            {
                return null;
            }
            string status = Cell(line, columns, StatusColumn);
            string address = Cell(line, columns, AddressColumn);
            string room = Cell(line, columns, RoomColumn);
            int port;
            // A missing or non-numeric port leaves Port null rather than failing the row.
            bool hasPort = int.TryParse(Cell(line, columns, PortColumn), NumberStyles.Integer, CultureInfo.InvariantCulture, out port);
            return new NetworkDevice
            {
                IpId = ipId.ToUpperInvariant(),
                Type = Cell(line, columns, TypeColumn),
                Status = status,
                Online = OnlineFrom(status),
                DevId = Cell(line, columns, DevIdColumn),
                Port = hasPort ? new int?(port) : null,
                IpAddress = address != null && Ipv4.IsMatch(address) ? address : null,
                SiteName = address != null && !Ipv4.IsMatch(address) ? address : null,
                RoomName = string.Equals(room, NoRoom, StringComparison.OrdinalIgnoreCase) ? null : room,
            };
        }

        /// <summary>
        /// Any status other than ONLINE or OFFLINE, including null, gives an unknown state.
        /// </summary>
        public static bool? OnlineFrom(string status)
        {
            if (string.Equals(status, "ONLINE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(status, "OFFLINE", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return null;
        }

        private static string Cell(string line, IList<Column> columns, string name)
        {
            // A column absent from the header, or a line too short to reach it, yields null.
            Column column = columns.FirstOrDefault(c => c.Name == name);
            if (column == null || column.Start >= line.Length)
            {
                return null;
            }
            int to = column.End == int.MaxValue ? line.Length : Math.Min(column.End, line.Length);
            string text = line.Substring(column.Start, to - column.Start).Trim();
            // An all-blank cell becomes null, so callers never see an empty string.
            return text.Length == 0 ? null : text;
        }

        private sealed class Column
        {
            public string Name;
            public int Start;
            public int End;
        }
    }

    /// <summary>What counts as a device connected from elsewhere.</summary>
    public static class NetworkDeviceRules
    {
        /// <summary>Whether a device is somewhere other than this unit.</summary>
        /// <remarks>
        /// An address of 127.0.0.1 (or any other loop-back address) is the
        /// unit talking to itself rather than a device on the network, so it
        /// is not counted as remote — though it is still kept in
        /// <see cref="ISystemValues.NetworkDevices"/> as the table really reads.
        /// </remarks>
        public static bool IsRemote(NetworkDevice device)
        {
            if (device == null)
            {
                return false;
            }
            // An IP address, when present, decides alone; the site name is looked at only without
            // one.
            if (!string.IsNullOrWhiteSpace(device.IpAddress))
            {
                return !IsLoopback(device.IpAddress);
            }
            return !string.IsNullOrWhiteSpace(device.SiteName) && !IsLoopback(device.SiteName);
        }

        public static bool IsLoopback(string address)
        {
            string text = (address ?? "").Trim();
            if (text.Length == 0)
            {
                return false;
            }
            if (string.Equals(text, "localhost", StringComparison.OrdinalIgnoreCase) || text == "::1")
            {
                return true;
            }
            // Only dotted four-part text is tested for the 127 prefix, so "127.1" or a site name
            // starting "127" is not loop-back.
            string[] octets = text.Split('.');
            if (octets.Length != 4)
            {
                return false;
            }
            int first;
            return int.TryParse(octets[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out first) && first == 127;
        }
    }
}
