

/*
 * Keeps the program's six named message queues in one process-wide instance and hands out the same
 * queue object for a given QueueType, so producers and consumers meet on a shared
 * MessageQueueNets. The queues are created along with the factory and live as long as it does.
 * Callers obtain the factory through GetInstance and then look queues up by enum value.
 */
namespace FENSAREX.BAXI
{
    internal class MessageQueueFactory
    {
        private readonly MessageQueueNets _QODFS13Controller = new MessageQueueNets("DFS13_CONTROLLER");
        private readonly MessageQueueNets _QODFS13LowLevel = new MessageQueueNets("DFS13_LOW_LEVEL");
        private readonly MessageQueueNets _QOBaxiCtrl = new MessageQueueNets("BAXI_CTRL");
        private readonly MessageQueueNets _QOBaxiCtrlMsgRec = new MessageQueueNets("CTRL_MSG_REC");
        private readonly MessageQueueNets _QOHost = new MessageQueueNets("HOST");
        private readonly MessageQueueNets _QOHostMSTMS = new MessageQueueNets("HOSTMSTMS");

        private FileAccessService _fileAccess;

        private static MessageQueueFactory uniqueInstance;
        private MessageQueueFactory(FileAccessService fileAccess)
        {
            _fileAccess = fileAccess;
        }

        /// <summary>
        /// Creates the single instance lazily on the first call; only that call's fileAccess is
        /// kept, and any argument passed on a later call is ignored.
        /// </summary>
        public static MessageQueueFactory GetInstance(FileAccessService fileAccess)
        {
            if (uniqueInstance == null)
            {
                uniqueInstance = new MessageQueueFactory(fileAccess);
            }
            return (uniqueInstance);
        }

        public string getQueueName(QueueType queueType)
        {
            MessageQueueNets qo = getQueueObject(queueType);

            return (qo.Name);
        }

        public MessageQueueNets getQueueObject(QueueType queueType)
        {
            MessageQueueNets qo = null;

            switch (queueType)
            {
                case QueueType.DFS13_CONTROLLER: { qo = _QODFS13Controller; break; }
                case QueueType.DFS13_LOW_LEVEL: { qo = _QODFS13LowLevel; break; }
                case QueueType.BAXI_CTRL: { qo = _QOBaxiCtrl; break; }
                case QueueType.HOST: { qo = _QOHost; break; }
                case QueueType.HOSTMSTMS: { qo = _QOHostMSTMS; break; }
                case QueueType.BAXI_CTRL_MSG_REC: { qo = _QOBaxiCtrlMsgRec; break; }
                // A QueueType without a case here reaches Error.Fatal, so adding a queue needs
                // both a field and a case.
                default: Error.Fatal("getQueueObject unexpected queueType"); break;
            }

            return (qo);
        }
    }
}
