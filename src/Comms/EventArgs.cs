using System;

namespace Comms {
    /// <summary>
    /// The Event Args passed to ConnectionLost Event handlers
    /// </summary>
    class ConnectionLostEventArgs : EventArgs {
        public enum Reason {
            /// <summary>
            /// Kept first so a zero-initialized or default Reason reads as UNKNOWN.
            /// </summary>
            UNKNOWN,
            TIMEOUT,
            PASS_CHANGE,
            KICKED_OFF,
            NO_RESULT,
            AUTO_REQUEST_FAILED
        }

        public ClockConnectionInfo connectionInfo;
        public Reason reason;
        public bool requested = false;

        /// <summary>
        /// Stores the values exactly as passed, so handlers may receive a null info.
        /// </summary>
        public ConnectionLostEventArgs(ClockConnectionInfo info, Reason reason, bool requested) {
            this.connectionInfo = info;
            this.reason = reason;
            this.requested = requested;
        }
    }

    /// <summary>
    /// The Event Args passed to ConnectionMade Event handlers
    /// </summary>
    class ConnectionMadeEventArgs : EventArgs {
        public ClockConnectionInfo connectionInfo;
        public ConnectionMadeEventArgs(ClockConnectionInfo info) {
            this.connectionInfo = info;
        }
    }

    /// <summary>
    /// The Event Args passed to AddressChanged Event handlers
    /// </summary>
    class AddressChangedEventArgs : EventArgs {
        public string oldAddress;
        public string newAddress;
        /// <summary>
        /// Both addresses are stored as given; nothing here checks that they differ or are
        /// non-null.
        /// </summary>
        public AddressChangedEventArgs(string oldAddress, string newAddress) {
            this.oldAddress = oldAddress;
            this.newAddress = newAddress;
        }


    }
}
