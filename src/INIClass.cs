/*
 * Checks strings against fixed formats: a dotted four-part address with each part from 0 to 255, a
 * run of plain digits, and length-limited numeric text, which the array check applies to each
 * element.
 */
using System.Text.RegularExpressions;

namespace ALNOVIK
{
    public class INIClass
    {
        //正则匹配IP
        public bool IsCorrectIP(string ip)
        {
            string _patrn = @"^(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\.(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\.(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\.(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])$";

            if (Regex.IsMatch(ip, _patrn))
                return true;
            else
                return false;
        }



        //是否是单独的数字
        public bool IsINT(string str)
        {
            // The + needs at least one digit, so an empty string, a sign or a space gives false.
            string _patrn = @"^[0-9]+$";
            if(Regex.IsMatch(str, _patrn))
                return true;
            else
                return false;
        }

        public static bool IsNumeric(object Expression)
        {
            if (Expression != null)
            {
                string str = Expression.ToString();
                // True only for 1 to 11 characters of optional minus, digits and optional point;
                // from 10 characters up only a 10-character value starting with 1 or an
                // 11-character one starting with -1 passes, so "1234567890" passes and
                // "-123456789" fails.
                if (!((((str.Length <= 0) || (str.Length > 11)) || !Regex.IsMatch(str, @"^[-]?[0-9]*[.]?[0-9]*$")) || (((str.Length >= 10) && ((str.Length != 10) || (str[0] != '1'))) && ((str.Length != 11) || ((str[0] != '-') || (str[1] != '1'))))))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsNumericArray(string[] strNumber)
        {
            // Null and empty arrays are false; the loop returns false at the first failing
            // element.
            if (strNumber == null)
            {
                return false;
            }
            if (strNumber.Length < 1)
            {
                return false;
            }
            foreach (string str in strNumber)
            {
                if (!IsNumeric(str))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
