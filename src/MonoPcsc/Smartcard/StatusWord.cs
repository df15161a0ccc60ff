namespace MonoPcsc.Smartcard.StatusWord
{
    public interface IStatusWordFilter
    {
        bool IsSuccess(int statusWord);
    }

    /// <summary>
    /// 9000, 61xx and 62xx count as success; any other status word is a refusal.
    /// </summary>
    public class RelaxedStatusWordFilter : IStatusWordFilter
    {
        public bool IsSuccess(int statusWord)
        {
            return statusWord == 0x9000 || statusWord >> 8 == 0x61 || statusWord >> 8 == 0x62;
        }
    }
}
