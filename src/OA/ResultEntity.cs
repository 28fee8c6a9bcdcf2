/*
 * Plain data holders: ResultEntity pairs a success flag with a message, and MeetingEntity carries
 * one 64-bit id, with no validation.
 */
namespace PrideNex.Process.OA
{
    public class ResultEntity
    {
        private bool _result;
        private string _message;

        public bool result
        {
            get { return _result; }
            set { _result = value; }
        }

        public string message
        {
            get { return _message; }
            set { _message = value; }
        }
    }

    public class MeetingEntity
    {
        private long _id;

        public long id
        {
            get { return _id; }
            set { _id = value; }
        }
    }
}
