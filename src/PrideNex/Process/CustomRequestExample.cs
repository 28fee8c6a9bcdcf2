/*
 * Carries the outcome of a workflow handler call as a numeric status code and a text message.
 */
namespace PrideNex
{
    public class BPMHandlerResponse
    {
        private int status;
        private string msg;
        public int Status
        {
            get { return status; }
            set { status = value; }
        }
        public string Msg
        {
            get { return msg; }
            set { msg = value; }
        }
    }
}
