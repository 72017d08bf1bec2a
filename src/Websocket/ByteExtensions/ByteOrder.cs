/*
 * Names two byte orders as byte-backed values: LittleEndian is 0, BigEndian is 1.
 */
namespace Shared.Websocket.ByteExtensions {
    enum ByteOrder : byte {
        LittleEndian,
        BigEndian
    }
}
