using System;

namespace DRALAZO
{
    class DralazoSetChangeEventArgs : EventArgs
    {
        public string key;
        public DralazoElement value;

        public DralazoSetChangeEventArgs(string key, DralazoElement value)
        {
            this.key = key;
            this.value = value;
        }
    }
}
