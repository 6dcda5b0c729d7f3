
/*
 * Carries why the link layer failed (timeout, socket or message length) as a link-layer error
 * message with no command set.
 */
namespace FENSAREX.BAXI
{
    class DFS13LinkLayerErrorMessage : DFS13Message
    {
        internal enum ErrorReason
        {
            Timeout,
            Socket,
            MessageLength
        }
        internal ErrorReason errorReason;

        public DFS13LinkLayerErrorMessage(ErrorReason reason) : base(Type.LINK_LAYER_ERROR)
        {
            errorReason = reason;
        }
    }
}
