/*
 * Carries a single settable ProcessName string with no other fields or logic.
 */
namespace  PrideNex.Client
{
    public class MobileProcessNameEntity
    {

        private string _ProcessName;


        public string ProcessName
        {
            get { return _ProcessName; }
            set { _ProcessName = value; }
        }
    }
}
