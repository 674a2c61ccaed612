/*
 * Holds one license record as settable properties; publicIP starts empty, the machine and network
 * limits start at -1, and deactivated starts false.
 */
using System;

namespace LicenseServer
{
    public class LicenseInfo
    {
        public string email { get; set; }
        public string name { get; set; }

        public string key { get; set; }
        
        public string owner { get; set; }

        public string publicIP { get; set; } = string.Empty;
        public int machinesAllowed { get; set; } = -1;
        public int networksAllowed { get; set; } = -1;
        public bool deactivated { get; set; } = false;
        public DateTime expiration { get; set; }
        public TimeSpan timeOffset { get; set; }
    }
}
