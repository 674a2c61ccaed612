/*
 * Plain data classes for a license connection: the request with its action code, license and
 * machines, a machine record with timestamps, and a result with outcome flags and log text.
 */
using System.Collections.Generic;

namespace LicenseServer
{
    public class ConnectionInput
    {
        /// <summary>
        /// Names for the action codes -1, 0 and 1.
        /// </summary>
        Dictionary<int, string> Actions = new Dictionary<int, string>()
        {
            { -1, "Deactivate" },
            {  0, "Check" },
            {  1, "Activate" }
        };

        public int action;
        public string workFolder;
        public LicenseInfo license;
        public ConnectionMachine machine;
        
        public ConnectionMachine[] allMachines;

        public ConnectionInput()        
        {
            workFolder = "";
        }
    }

    public class ConnectionMachine
    {
        public string name;
        public string ip;

        public System.DateTime firstConnected;
        public System.DateTime lastCheckIn;

        public ConnectionMachine(string name, string ip)
        {
            this.name = name;
            this.ip = ip;
            // Both timestamps take the local time of construction.
            firstConnected = System.DateTime.Now;
            lastCheckIn = System.DateTime.Now;
            // A null, empty or whitespace IP is replaced with a fixed address, so a new machine
            // never has a blank ip.
            if (string.IsNullOrWhiteSpace(this.ip))
            {
                this.ip = "1.2.3.4";
            }
        }
    }

    public class ConnectionResult
    {
        public bool allowed;
        public bool deactivated;

        public string consoleLog = "";
        public string reason = "";

        public int machinesConnected;

        public string requestingMachine = "";
        public string requestingIP = "";
        public System.DateTime timestamp = System.DateTime.Now;

        /// <summary>
        /// Starts at -1 until it is set.
        /// </summary>
        public int networkAssigned = -1;
        
        public ConnectionResult()
        {
            
        }
    }
}
