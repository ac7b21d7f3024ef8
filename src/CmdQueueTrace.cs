/*
 * Ties the trace command to the QueueMax service. Parsing of the name and level, and the
 * StartTracing call, come from CmdTraceBase.
 */
namespace DataMaxNet.Commands {
    /// <summary>
    /// Summary description for CmdQueueTrace.
    /// </summary>
    internal class CmdQueueTrace : CmdTraceBase {
        public CmdQueueTrace()
            : base(ServiceType.QueueMax) {
        }
        protected override UserCommand Clone() {
            return new CmdQueueTrace();
        }
    }
}
