/*
 * Lists the machine's serial ports as unopened DTWindowsSerialComm objects. GetPortNames cuts each
 * system name after its last digit and drops the excluded names. SortPortNames then orders the
 * names by port number in place, and each name is wrapped in a comm object whose Title is that
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Sybedor.Communication
{
    public static class WindowsSerialPort
    {
        public static DTBaseComm ports;
        public static DTBaseComm[] GetPortNames(string[] exception = null)
        {
            List<string> ports = new List<string>();

            // get all the names, and cut off anything that follows the last digit
            foreach (string port in SerialPort.GetPortNames())
            {
                string name = port;
                // The scan stops at index 1, so a name whose only digit is at index 0, or that has
                // no digit, stays unchanged; "COM3x" becomes "COM3".
                for (int i = name.Length - 1; i > 0; i--)
                {
                    if (char.IsDigit(name[i]))
                    {
                        name = name.Substring(0, i + 1);
                        break;
                    }
                }

                ports.Add(name);
            }

            // remove the exceptions
            if (exception != null)
            {
                foreach (string portToRemove in exception)
                {
                    // Remove takes out only the first match, so if a name appears twice, one copy
                    // remains.
                    ports.Remove(portToRemove);
                }
            }

            return SortPortNames(ports).Select(comName => { return new DTWindowsSerialComm(comName) { Title = comName}; }).ToArray();
        }

        private static List<string> SortPortNames(List<string> ports)
        {
            ports.Sort(delegate (string itemA, string itemB)
            {
                try
                {
                    // The number starts after three characters, or four when the name begins with
                    // '+' or a space, and runs to the next space or the end: "COM12" gives 12.
                    int stringAPos = (itemA[0] == '+' || itemA[0] == ' ') ? 4 : 3;
                    int stringASpacePos = itemA.IndexOf(' ', stringAPos);
                    if (stringASpacePos == -1)
                        stringASpacePos = itemA.Length;
                    int numberA = int.Parse(itemA.Substring(stringAPos, stringASpacePos - stringAPos));

                    int stringBPos = (itemB[0] == '+' || itemB[0] == ' ') ? 4 : 3;
                    int stringBSpacePos = itemB.IndexOf(' ', stringBPos);
                    if (stringBSpacePos == -1)
                        stringBSpacePos = itemB.Length;
                    int numberB = int.Parse(itemB.Substring(stringBPos, stringBSpacePos - stringBPos));

                    // Names with the four-character offset sort first; otherwise the numbers
                    // decide, so "COM2" precedes "COM10".
                    if (stringAPos != stringBPos)
                        return -(stringAPos.CompareTo(stringBPos));
                    else
                        return numberA.CompareTo(numberB);
                }
                catch
                {
                    // Names that fail to parse, including empty ones, fall back to string
                    // comparison.
                    return itemA.CompareTo(itemB);
                }
            });
            return ports;
        }


    }
}
