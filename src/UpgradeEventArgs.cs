/*
 * Event argument types for the upgrade: EventUpgradeResult carries a fix ID, an error code and a
 * success flag, which starts false; EventEnable carries one enable flag.
 */
namespace Upgrade
{
    public class EventUpgradeResult : System.EventArgs
    {
        private int _fixID = 0;
        public int FixID { get { return _fixID; } set { _fixID = value; } }
        private string _errCode = string.Empty;
        public string ErrCode { get { return _errCode; } set { _errCode = value; } }
        private bool _success;
        public bool Success { get { return _success; } set { _success = value; } }
    }

    public class EventEnable : System.EventArgs
    {
        public bool IsEnable { get; set; }
    }
}
