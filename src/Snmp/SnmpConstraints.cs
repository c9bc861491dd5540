using System;
using System.Collections.Generic;

namespace DRALAZO
{
    class DralazoConstraints
    {
    }

    class DralazoEnumConstraints : DralazoConstraints
    {
        public Dictionary<String, int> value;

        public DralazoEnumConstraints(Dictionary<String, int> values)
        {
            value = values;
        }
    }

}
