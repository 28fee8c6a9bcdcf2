using System;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 用户账号改变事件参数
    /// </summary>
    public class UserChangeEventArgs : EventArgs
    {
        public string OldAccount { get; set; }
        public string NewAccount { get; set; }
    }
}
