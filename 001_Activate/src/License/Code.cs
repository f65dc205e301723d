/*
 * Holds a licence code as text and reads its time limit from the last '-' group. A T followed by a
 * number gives a period in days, and anything else gives a licence with no limit.
 */
using System;

namespace License {
    public class Code {
        private string _code;

        public Code(string code) {
            this._code = code;
        }

        public override string ToString() {
            return _code;
        }
    }

    // A licence with no time limit.
    public class TimeLicComponent {
    }

    public class TimeBoxedLic : TimeLicComponent {
        private int _days;

        public TimeBoxedLic(int days) {
            this._days = days;
        }

        public TimeSpan getLicensePeriod() {
            return TimeSpan.FromDays(_days);
        }
    }

    // A code such as ABCD-EFGH-T30: groups split on '-', the last one its time part.
    public class CodeExploded {
        private string[] _groups;

        public CodeExploded(string code) {
            this._groups = code.Split('-');
        }

        public TimeLicComponent GetTime() {
            string time = _groups[_groups.Length - 1];
            int days;
            // For ABCD-EFGH-T30 the last group T30 gives 30 days; T alone or TX fails TryParse and
            // gets no limit, and a code with no '-' is its own single group.
            if (time.StartsWith("T") && int.TryParse(time.Substring(1), out days)) {
                return new TimeBoxedLic(days);
            }
            return new TimeLicComponent();
        }
    }
}
