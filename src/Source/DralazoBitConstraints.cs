using System;
using System.Collections.Generic;

namespace DRALAZO
{
    class DralazoBitMaskConstraints : DralazoConstraints
    {
        public DralazoBitMaskConstraints(Dictionary<string, Tuple<char, UInt32>> values)
        {
        }

        public void update_sub_values(DralazoSet set, string key, DralazoElement element)
        {
        }
    }

    class DralazoBitConstraints : DralazoConstraints
    {
        public void update_parent(DralazoSet set, DralazoElement element)
        {
        }
    }

    class DralazoMaskConstraints : DralazoConstraints
    {
        public void update_parent(DralazoSet set, DralazoElement element)
        {
        }
    }
}
