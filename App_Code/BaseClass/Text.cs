/*
 * Formats an integer with at least two digits: 7 gives "07", and 123 stays "123".
 */
namespace BaseClass
{
    /// <summary>
    /// 文字處理
    /// </summary>
    public static class Text
    {
        /// <summary>數字補成兩位數</summary>
        public static string StrTo2Char(int nValue)
        {
            return nValue.ToString("00");
        }
    }
}
