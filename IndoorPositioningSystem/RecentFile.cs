/*
 * Records a file name with a pinned flag and a last access time, and sorts the file into a date
 * group for a recent-files list. Reading Group computes both the label and GroupIndex from the
 * local DateTime.Now, so GroupIndex is only current after Group has been read.
 */
using System;
using System.Globalization;

namespace IndoorPositioningSystem
{
    [Serializable]
    public class RecentFile
    {
        public string FileName { get; internal set; }
        public bool IsPinned { get; set; } = false;
        /// <summary>
        /// Defaults to the local time of construction; UpdateLastAccessedInformation stamps it
        /// again.
        /// </summary>
        public DateTime LastAccessed { get; internal set; } = DateTime.Now;

        public int GroupIndex { get; private set; } = 0;

        public RecentFile(string fileName)
        {
            FileName = fileName;
        }

        public void UpdateLastAccessedInformation()
        {
            this.LastAccessed = DateTime.Now;
        }

        public string Group
        {
            get
            {
                //Info about the group this recent file belongs to for date sorting
                int groupIndex = 0;
                // A pinned file stays in the Pinned group with index 0 whatever its date.
                string historyTimeSeparator = Resources.Pinned;
                if (!this.IsPinned) //if it is not pinned
                {
                    DateTime currentdate = System.DateTime.Now;
                    if (this.LastAccessed.Year == currentdate.Year)
                    {
                        if (this.LastAccessed.Date == currentdate.Date)
                        {
                            historyTimeSeparator = Resources.Today;
                            groupIndex = 1;
                        }
                        else //if not today
                        {
                            // Week numbers start on Sunday. A file opened on Saturday and viewed
                            // on Sunday is one week apart, so it lands in LastWeek rather than
                            // Yesterday. A difference of two or more weeks goes to Older.
                            int weeksBetween = DateTimeFormatInfo.CurrentInfo.Calendar.GetWeekOfYear(System.DateTime.Now, CalendarWeekRule.FirstDay, DayOfWeek.Sunday) - DateTimeFormatInfo.CurrentInfo.Calendar.GetWeekOfYear(this.LastAccessed, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
                            if (weeksBetween == 0)//Yesterday was last week, which we don't care for
                            {
                                // Within the same week, exactly one calendar day back counts as
                                // Yesterday. For example, a file accessed Monday and viewed
                                // Wednesday is 2 days back and falls in ThisWeek.
                                if ((System.DateTime.Now.Date - this.LastAccessed.Date).TotalDays == 1)
                                {
                                    historyTimeSeparator = Resources.Yesterday;
                                    groupIndex = 2;
                                }
                                else 
                                {
                                    historyTimeSeparator = Resources.ThisWeek;
                                    groupIndex = 3;
                                }
                            }
                            else if (weeksBetween < 2)//last week
                            { 
                                historyTimeSeparator = Resources.LastWeek;
                                groupIndex = 4;
                            }
                            else
                            {
                                historyTimeSeparator = Resources.Older;
                                groupIndex = 5;
                            }
                        }
                    }
                    else //must be older
                    {
                        // An earlier year is Older with index 6, which keeps it apart from
                        // same-year older files at index 5.
                        historyTimeSeparator = Resources.Older;
                        groupIndex = 6;
                    }
                }
                this.GroupIndex = groupIndex;

                return historyTimeSeparator;
            }
        }
    }
}
