/*
 * Describes one ProcessFlow event. Each constructor sets ProcessEventType and, for errors or
 * saves, also the exception or the folder; the private setters keep these values fixed afterwards.
 */
using System;

namespace _IXDEZA
{
    /// <summary>
    /// ProcessFlow.ProcessEvent 的参数
    /// </summary>
    public class ProcessEventArgs : EventArgs
    {
        public ProcessEventType ProcessEventType { get; private set; }
        public Exception Exception { get; private set; }
        /// <summary>
        /// 另存为的目标文件夹
        /// </summary>
        public string Folder { get; private set; }

        /// <summary>
        /// 由MaskVisible发出：true为正在处理，false为处理结束
        /// </summary>
        public ProcessEventArgs(bool maskVisible)
        {
            // Exception and Folder stay null here.
            ProcessEventType = maskVisible ? ProcessEventType.Processing : ProcessEventType.ProcessEnd;
        }

        public ProcessEventArgs(Exception exception)
        {
            ProcessEventType = ProcessEventType.Error;
            Exception = exception;
        }

        /// <summary>
        /// Folder is null unless one is passed in.
        /// </summary>
        public ProcessEventArgs(ProcessEventType processEventType, string folder = null)
        {
            ProcessEventType = processEventType;
            Folder = folder;
        }
    }
}
