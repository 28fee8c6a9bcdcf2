using System;

namespace COSystemLib.BPMWorkFlow
{
    /// <summary>
    /// 业务拒绝流程操作时抛出，消息即返回给BPM的提示
    /// </summary>
    public class NSBPMException : Exception
    {
        public NSBPMException(string message)
            : base(message)
        {
        }
    }
}
