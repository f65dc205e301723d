/*
 * Shared helpers: a date held as fixed-width invariant text for messages, and an upper-case hex
 * MD5 of a string's UTF-8 bytes.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Library {
    // A date and time as culture-invariant text, to the second, with no ';' in it.
    public class TimeStamp {
        private const string FORMAT = "yyyyMMddHHmmss";
        private DateTime _date;

        public TimeStamp(DateTime date) {
            this._date = date;
        }

        public TimeStamp(string text) {
            // Throws FormatException on any other text; since ToString drops fractions of a
            // second, a round trip keeps whole seconds only.
            this._date = DateTime.ParseExact(text, FORMAT, CultureInfo.InvariantCulture);
        }

        public DateTime AsDate() {
            return _date;
        }

        public override string ToString() {
            return _date.ToString(FORMAT, CultureInfo.InvariantCulture);
        }
    }

    public static class UI_MD5 {
        public static string GetMD5(string text) {
            // Always 32 hex characters, with upper-case letters.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
