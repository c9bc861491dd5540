/*
 * Stores a string-to-integer map as the constraint of an enumerated object; the base type holds
 * nothing.
 */
using System;
using System.Collections.Generic;

namespace Snmp
{
    class SnmpConstraints
    {
    }

    class SnmpEnumConstraints : SnmpConstraints
    {
        public Dictionary<String, int> value;

        public SnmpEnumConstraints(Dictionary<String, int> values)
        {
            value = values;
        }
    }

}
