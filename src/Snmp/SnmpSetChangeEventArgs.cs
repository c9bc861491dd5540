using System;

namespace Snmp
{
    /// <summary>
    /// Event payload for SnmpSet.ValueChanged. The value is null when the key was removed.
    /// </summary>
    class SnmpSetChangeEventArgs : EventArgs
    {
        public string key;
        public SnmpElement value;

        public SnmpSetChangeEventArgs(string key, SnmpElement value)
        {
            this.key = key;
            this.value = value;
        }
    }
}
