
/*
 * Carries a CONNECT or DISCONNECT request as a link-layer control message with no frame data,
 * under the LINKLAYER_CONTROL_MESSAGE command.
 */
namespace FENSAREX.BAXI
{
    class DFS13LinkLayerControlMessage : DFS13Message
    {
        internal enum LinkControl
        {
            CONNECT,
            DISCONNECT
        }
        internal LinkControl linkControl;

        public DFS13LinkLayerControlMessage(LinkControl ctrl) : base(Type.LINK_LAYER_CONTROL)
        {
            linkControl = ctrl;
            _cmd = Cmd.LINKLAYER_CONTROL_MESSAGE;
        }
    }
}
