using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DRALAZO;

namespace Comms
{
    class ClockConnectionTNC : ClockConnection
    {
        public ClockConnectionTNC(ClockConnectionInfo info)
        {
            connectionInfo = info;
        }

        public Result ReLogin(CancellationToken ct)
        {
            return Result.UNIMPLEMENTED;
        }

        public Task<Result> RefreshPermissions(CancellationToken ct)
        {
            return Task.FromResult(Result.UNIMPLEMENTED);
        }

        public Task<Result> ProxySet(List<byte[]> packets, List<KeyValuePair<string, DralazoElement>> values, CancellationToken ct)
        {
            return Task.FromResult(Result.UNIMPLEMENTED);
        }

        public static List<Tuple<byte[], byte[]>> ProxyCalc(string user, List<KeyValuePair<string, DralazoElement>> values,
            List<Tuple<int, byte[]>> auth, AuthenticationMethod method, byte[] secret)
        {
            return null;
        }

        public static byte[] LocalisePassword(AuthenticationMethod method, string password, byte[] engineId)
        {
            return null;
        }

        public static byte[] GeneratePasswordChange(bool priv, AuthenticationMethod method, byte[] oldKey, byte[] newKey)
        {
            return null;
        }
    }
}
