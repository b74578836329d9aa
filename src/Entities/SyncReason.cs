/*
 * Records why an item was synced, either as a Google/Outlook timestamp pair or as free text, and
 * renders whichever form was given.
 */
using System;

namespace Business.Entities
{
    public class SyncReason
    {
        DateTime _googleDate;
        DateTime _outlookDate;
        bool _timeCompReason;
        string _reasonString;

        public SyncReason(DateTime googleDate, DateTime outlookDate)
        {
            _timeCompReason = true;
            _googleDate = googleDate;
            _outlookDate = outlookDate;
        }

        public SyncReason(string reason)
        {
            _reasonString = reason;
        }

        public override string ToString() {

            // Only the date constructor sets this flag, so text-built reasons return the string;
            // "r" formats each date in RFC1123 style.
            if (_timeCompReason)
            {
                return string.Format("Google @ {0:r}, Outlook @ {1:r}", _googleDate, _outlookDate);
            }
            else
            {
                return _reasonString;
            }
        }
    }
}
