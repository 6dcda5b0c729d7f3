/*
 * Defines a Message that carries a raw byte payload; callers set data after construction, and
 * GetName always returns "DATA".
 */
namespace FENSAREX.BAXI
{
    internal class DataReceived : Message
    {
        byte[] _data;

        internal DataReceived(Message.Type type)
            : base(type)
        {
        }

        internal byte[] data
        {
            get { return _data; }
            set { _data = value; }
        }

        internal override string GetName()
        {
            return "DATA";
        }

    }
}
