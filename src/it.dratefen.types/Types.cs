/*
 * Enums shared by the worker callbacks and connection setup: message kinds, message IDs, the two
 * answers, and serial or TCP/IP. Each starts at zero, so an unset ConnectionMode is SerialComm.
 */
namespace it.dratefen.types
{
    public enum MessageType
    {
        ERROR,
        CONFIRM,
        OK
    }

    public enum MessageResult
    {
        CONFIRM,
        CANCEL
    }

    public enum MessageID
    {
        ERROR_GENERIC,
        ERROR_INVALID_UPDATE,
        ERROR_MODBUS_DRIVER_INIT,
        ERROR_UPDATE_ERROR,
        UPDATING_ASK_CONFIRM,
        UPDATING_CHECK_FW,
        UPDATING_CLOSE,
        UPDATING_DONE,
        UPDATING_READ_GENERIC,
        UPDATING_SEND_GENERIC,
        UPDATING_WRITTING,
        UPDATING_WRITTING_STATUS
    }

    public enum ConnectionMode
    {
        SerialComm,
        TCPIP
    }
}
