/*
 * Holds one account row, with a serial number, a name, and starting and current balances stored as
 * strings.
 */
namespace QuaroDor._01_Classes
{
    #region Account List Class
    public class AccountList
    {
        public int SerialNumber { get; set; }
        public string AccountName { get; set; }
        public string StartingBalance { get; set; }
        public string CurrentBalance { get; set; }
    }
    #endregion
}
