// Working replacement for the maker's ProcessExec utilities (progress events), which can't be
// had here.
using System;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Utils.ProcessExec.EventArguments;

namespace Jaltelio.Common.Utils.ProcessExec
{
    /// <summary> A process that reports its progress. </summary>
    public interface IProcessState
    {
        event EventHandler<ProcessExecEventArgs> OnProcessUpdate;
    }
}

namespace Jaltelio.Common.Utils.ProcessExec.EventArguments
{
    /// <summary> One progress report of a process. </summary>
    public class ProcessExecEventArgs : EventArgs
    {
        public ProcessExecEventArgs(string state, double? progress, string message, Exception exception,
            StatusReturn status = StatusReturn.Undefined, object data = null)
        {
            State = state;
            Progress = progress;
            Message = message;
            Exception = exception;
            Status = status;
            Data = data;
        }

        public string State { get; }

        public double? Progress { get; }

        public string Message { get; }

        public Exception Exception { get; }

        public StatusReturn Status { get; }

        public object Data { get; }
    }
}
