namespace PrideNex.BPMAttach {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.5420")]
    public delegate void TotalSatisfyRateCompletedEventHandler(object sender, TotalSatisfyRateCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.5420")]
    public delegate void TotalSatisfyRateByAgentIDCompletedEventHandler(object sender, TotalSatisfyRateByAgentIDCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.5420")]
    public delegate void CallAgentIDTimeCompletedEventHandler(object sender, CallAgentIDTimeCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.5420")]
    public delegate void AgentCallInDetailCompletedEventHandler(object sender, AgentCallInDetailCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.5420")]
    public delegate void AgentOpAttendCheckCompletedEventHandler(object sender, AgentOpAttendCheckCompletedEventArgs e);
}
