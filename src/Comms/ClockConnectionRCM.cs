using System;
using DRALAZO;

namespace Comms
{
    class ClockConnectionRCM : ClockConnection
    {
        public DralazoSet Status;

        public ClockConnectionRCM(ClockConnectionInfo info)
        {
            connectionInfo = info;
        }

        public bool send_set_time(DateTime time)
        {
            return false;
        }

        public static byte[] combine_tcg_firmware(byte[] loader, byte[] clock)
        {
            return null;
        }
    }
}
