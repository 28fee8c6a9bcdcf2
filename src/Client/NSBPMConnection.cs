/*
 * Hides BPMConnection's parameterless Open and Close with no-ops; calls through a
 * BPMConnection-typed reference still reach the base versions.
 */
using System.Web;
using BPM;
using BPM.Client;

namespace PrideNex.Client
{
    public class NSBPMConnection : BPMConnection
    {
        //网页端直接使用BPMConnection
        public new void Open()
        { 
            
        }

        //网页端直接使用BPMConnection
        public new void Close()
        { 
            
        }
    }
}
