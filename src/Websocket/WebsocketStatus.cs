/*
 * Lists three websocket connection states; Open is 0 and so the default.
 */
namespace Shared.Websocket {
    public enum WebsocketStatus {
        Open,
        Connecting,
        Closed
    }
}
