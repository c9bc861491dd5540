namespace Comms
{
    // From Management instance to SNMP-MP3 instance
    enum Result { SUCCESS, BAD_OBJECT, AUTH_FAILURE, NO_ACCESS, BAD_VALUE, NEED_REBOOT,
        CANCELLED, TIMEOUT, PROTOCOL_ERROR, HARDWARE_ERROR, TOO_BIG, PASSWORD_CHANGE,
        UNIMPLEMENTED, RETRY };

    // If an authenticated request requires a reboot to connect
    // i.e. result was N/A as specified below, then this enum specifies how far
    // to hunt for the device, e.g. if a device is at 192.168.10.21 but is running
    // on the default IP address (from all zeros MAC) of 192.168.10.45 then you will
    // need to tell the instance to look for the device at this address with reboot
    // level COLD. HOT will only look at 192.168.10.21, NO_RELOGIN will not re-attempt
    // to find the device after the reboot
    enum RebootLevel { NO_RELOGIN, COLD, WARM, HOT };
    enum LoginStatus { LOGIN_ONLINE, LOGIN_CONNECTING, LOGIN_OFFLINE, LOGIN_FAILED, LOGIN_TIMEDOUT };
    enum CommsDebugLevel { RX_MESSAGE_PRE, TX_MESSAGE_PRE, DECODE_DEBUG, ENCODE_DEBUG };
    /// <summary>
    /// PRIV_AES is pinned to 4, so 2 and 3 name no member; casting those values gives an unnamed
    /// PrivacyMethod.
    /// </summary>
    enum PrivacyMethod { PRIV_NONE, PRIV_DES, PRIV_AES=4 }; // Defines for the HMAC protocol type and key length - based on SNMPv3
    enum AuthenticationMethod { AUTH_NONE, AUTH_MD5, AUTH_SHA };
}
