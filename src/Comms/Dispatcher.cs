using System.Threading.Tasks;
using Snmp;

namespace Comms
{
    // What frmLogin asks of a Dispatcher. The Dispatcher itself (src/universalupgradetool/Comms/Dispatcher.cs) is
    // outside the build: nothing creates one, and the program's frmLogin always has a connection.
    abstract class Dispatcher
    {
        public abstract ClockConnectionInfo ConnectionInfo { get; }
        public abstract string Username { get; }
        /// <summary>
        /// Every request completes with a Result value from Enums.cs, so callers branch on that
        /// value after awaiting.
        /// </summary>
        public abstract Task<Result> Login(bool relogin, string username, string authPass, string privPass);
        public abstract Task<Result> Get(SnmpSet values);
        public abstract Task<Result> Set(SnmpSet values);
        public abstract bool CheckPassword(bool priv, string password);
        public abstract void Cancel();
    }
}
