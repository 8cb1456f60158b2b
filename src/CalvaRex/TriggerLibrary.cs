/*
 * Works out when scheduler triggers should next fire. triggerTime computes calendar schedules
 * (Daily, Weekly, Monthly, Once, High frequency) from the trigger's Parameters array. triggerFile,
 * triggerTask, triggerODBCQuery and triggerEmail check a condition on each poll and return the
 * current time when it holds. Each method keeps its memory between polls in the trigger's LastRun
 * string, so the same Trigger object has to come back on every call. Results use far-future dates
 * as markers: 9999-12-31 means nothing to run, 9998-12-31 means an exception was caught, and
 * 9997-12-31 means a Once trigger has already passed.
 */
namespace CalvaRex
{
    using System;
    using System.Collections.Generic;

    using System.Collections.Concurrent;
    using System.IO;

    using System.Linq;
    using System.Net.Mail;
    using System.Globalization;

    using Outlook = Microsoft.Office.Interop.Outlook;

    using Renci.SshNet;

    using MimeKit;
    using MailKit;
    using MailKit.Security;
    using MailKit.Net.Smtp;
    using MailKit.Net.Imap;
    using MailKit.Search;

    using FluentFTP;
    using System.Security.Cryptography.X509Certificates;

    using Dragablz;

    using System.Security.Principal;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Win32;

    using WindowsInput;
    using System.Net.Sockets;

    using PdfSharp.Pdf;
    using PdfSharp.Drawing;
    using PdfSharp.Pdf.IO;
    using PdfSharp.Drawing.Layout;

    using Ionic;
    using Ionic.Zip;
    using Ionic.Crc;

    using Excel = Microsoft.Office.Interop.Excel;
    using Word = Microsoft.Office.Interop.Word;

    using System.Windows.Media.Effects;

    using System.ServiceProcess;
    using System.Management;
    using Microsoft.VisualBasic;

    using System.Configuration.Install;

    using System.Xml.Serialization;
    using System.Web;
    using System.Text.Encodings.Web;
    using System.Security.Cryptography.Pkcs;

    using ADODB;
    using tasker;
    using Trigger = tasker.Trigger;

    internal class TriggerLibrary
    {
        /// <summary>
        /// Shared helper used to expand formulas in file paths, to unprotect encrypted ODBC
        /// connection strings and to look up e-mail accounts by name.
        /// </summary>
        private UtilLibrary utils = new UtilLibrary();

        /// <summary>
        /// Flag that outlookSearch sets to true.
        /// </summary>
        private bool outlookSearchComplete;

        /// <summary>
        /// Returns the next run at or after currentTime for a calendar trigger, chosen by
        /// Parameters[0]. Parameters[1] is the time of day, Parameters[9] the start date,
        /// Parameters[10] the day or week frequency, and Parameters[2] a comma-separated list of
        /// day names. On any exception the result is 9998-12-31 and the message goes into Status.
        /// </summary>
        public DateTime triggerTime(Trigger currentTrigger, DateTime currentTime)
        {
            // Parsed with the invariant culture. It is returned unchanged when Parameters[0] names
            // none of the kinds below.
            DateTime nextTriggerDate = DateTime.ParseExact("99991231", "yyyyMMdd", CultureInfo.InvariantCulture);
            try
            {
                if (currentTrigger.Parameters[0] == "Daily")
                {
                    DateTime from = DateTime.Parse(currentTrigger.Parameters[9]);
                    // The format demands two-digit hours, minutes and seconds, such as "08:30:00".
                    // Any other shape throws and ends in the 9998 result.
                    TimeSpan spanTime = TimeSpan.ParseExact(currentTrigger.Parameters[1], "hh\\:mm\\:ss", CultureInfo.InvariantCulture);
                    int dayFrequency = int.Parse(currentTrigger.Parameters[10]);

                    // A start date later than today gives the start date at the set time, whatever
                    // the frequency.
                    if (from > DateTime.Today)
                    {
                        nextTriggerDate = from.Add(spanTime);
                    }
                    else
                    {
                        // The cast drops part days. Example: from 1 Jan, frequency 3, currentTime
                        // 5 Jan 10:00 gives 4 whole days; 4 % 3 = 1, so remainDay = 2 and the run
                        // is 7 Jan, in the series 1, 4, 7.
                        int remainDay = dayFrequency - Math.Abs((int)(currentTime - from).TotalDays) % dayFrequency;
                        // An exact multiple yields remainDay equal to the frequency, which means
                        // today is itself a run day.
                        if (remainDay == dayFrequency)
                        {
                            remainDay = 0;
                        }

                        nextTriggerDate = currentTime.Date.AddDays(remainDay).Add(spanTime);
                        // Today's run time has already gone, so the next run day one period later
                        // is used. Example: 4 Jan 10:00 with a 09:00 run time and frequency 3
                        // gives 7 Jan 09:00.
                        if (nextTriggerDate < currentTime)
                        {
                            nextTriggerDate = nextTriggerDate.AddDays(dayFrequency);
                        }
                    }
                }
                else if (currentTrigger.Parameters[0] == "Weekly")
                {
                    // Get today's culture info - used to get first day of week
                    CultureInfo ci = CultureInfo.CurrentCulture;

                    DateTime from = DateTime.Parse(currentTrigger.Parameters[9]);
                    int weekFrequency = int.Parse(currentTrigger.Parameters[10]);

                    // A week begins on the culture's first day of week; weeks are counted from
                    // 1 Jan 0001 to that day, so the count runs on across year ends.
                    Func<DateTime, DateTime> weekStart = d => d.Date.AddDays(-(((int)d.DayOfWeek - (int)ci.DateTimeFormat.FirstDayOfWeek + 7) % 7));
                    // Week numbers are counted from the start of the calendar, so the difference
                    // between two week numbers is the number of weeks between them, even across a
                    // year end.
                    Func<DateTime, int> weekNumber = d => (weekStart(d) - DateTime.MinValue).Days / 7;

                    // Get which week from, for example a if date from falls on a Wednesday the the week number will be the same as the week number for the current week  
                    int fromWeek = weekNumber(from);

                    // A later start date becomes the search point, so no run is chosen before it.
                    if (from > currentTime)
                    {
                        currentTime = from;
                    }

                    // Get which week current time, for example on a Thursday
                    int weekNow = weekNumber(currentTime);

                    // Get frequency of weeks will repeat job
                    int remainWeek = weekFrequency - Math.Abs(weekNow - fromWeek) % weekFrequency;
                    // Example: fromWeek 100, weekNow 103, frequency 2 gives 3 % 2 = 1, so
                    // remainWeek is 1 and the search moves to the next week. For weekNow 104 the
                    // remainder is 0, so the current week is a run week.
                    if (remainWeek == weekFrequency)
                    {
                        remainWeek = 0;
                    }

                    // Jumps to the same weekday of the next run week; remainWeek 0 leaves
                    // currentTime as it is.
                    currentTime = currentTime.AddDays(remainWeek * 7);

                    if (remainWeek > 0)
                    {
                        // On a later run week the search begins just before that week's first
                        // day, so that every chosen day and time in that week is still ahead.
                        currentTime = weekStart(currentTime).AddTicks(-1);
                    }

                    // Break the days into a string array
                    string[] triggerDays = currentTrigger.Parameters[2].Split(',');

                    // Assign numerical values to the days
                    int[] intTriggerDays = { -1, -1, -1, -1, -1, -1, -1 };
                    // Slot i keeps the list position; a name that matches nothing stays -1 and is
                    // skipped later. Matching is exact and case-sensitive, with no trimming, so "
                    // Tuesday" with a leading space is not recognised. More than seven entries
                    // overflow the array and end in the 9998 result.
                    for (int i = 0; i < triggerDays.Length; i++)
                    {
                        if (triggerDays[i] == "Monday")
                        {
                            intTriggerDays[i] = 1;
                        }

                        if (triggerDays[i] == "Tuesday")
                        {
                            intTriggerDays[i] = 2;
                        }

                        if (triggerDays[i] == "Wednesday")
                        {
                            intTriggerDays[i] = 3;
                        }

                        if (triggerDays[i] == "Thursday")
                        {
                            intTriggerDays[i] = 4;
                        }

                        if (triggerDays[i] == "Friday")
                        {
                            intTriggerDays[i] = 5;
                        }

                        if (triggerDays[i] == "Saturday")
                        {
                            intTriggerDays[i] = 6;
                        }

                        if (triggerDays[i] == "Sunday")
                        {
                            intTriggerDays[i] = 0;
                        }
                    }

                    TimeSpan spanTime = TimeSpan.ParseExact(currentTrigger.Parameters[1], "hh\\:mm\\:ss", CultureInfo.InvariantCulture);

                    // This is read after currentTime may have been moved forward, so it is the
                    // weekday at the search point.
                    int dayNow = (int)currentTime.DayOfWeek;  // Sunday = 0, Monday = 1 to Saturday = 6

                    // Start value far beyond any real date. If no day name is recognised it
                    // survives to the end, DateTime.FromOADate rejects a value that large, and the
                    // catch returns 9998.
                    double earliestTrigger = 9.9999999E+7d;
                    for (int i = 0; i < triggerDays.Length; i++)
                    {
                        if (intTriggerDays[i] != -1)
                        {
                            double triggerDate = 0d;
                            // Offset from today's weekday to the chosen weekday, using DayOfWeek
                            // numbers; a negative offset means the day has already passed this
                            // week.
                            int remainingDaysInCurrentWeek = intTriggerDays[i] - dayNow;
                            if (remainingDaysInCurrentWeek >= 0)
                            {
                                // For example trigger day is Friday and today is Wednesday
                                triggerDate = currentTime.Date.AddDays(remainingDaysInCurrentWeek).Add(spanTime).ToOADate();
                                // Uses <=, so a run time equal to the current time of day counts
                                // as passed and moves on a week.
                                if (remainingDaysInCurrentWeek == 0 && spanTime <= currentTime.TimeOfDay)
                                {
                                    // For example trigger day is Friday and today is Friday, but time now is beyond the trigger time
                                    triggerDate = DateTime.FromOADate(triggerDate).AddDays(7).ToOADate();
                                }
                            }
                            else
                            {
                                // For example trigger day is Monday and today is Wednesday
                                triggerDate = currentTime.Date.AddDays(7 + remainingDaysInCurrentWeek).Add(spanTime).ToOADate();
                            }

                            // Each candidate is pushed forward whole weeks until it lands in a
                            // week that fits the frequency counted from the start week.
                            int triggerDateWeek = weekNumber(DateTime.FromOADate(triggerDate));
                            // Example: frequency 2, fromWeek 100, a candidate in week 101 gives
                            // remainWeek 1, so the candidate is pushed to week 102.
                            remainWeek = weekFrequency - Math.Abs(triggerDateWeek - fromWeek) % weekFrequency;
                            if (remainWeek == weekFrequency)
                            {
                                remainWeek = 0;
                            }

                            triggerDate = DateTime.FromOADate(triggerDate).AddDays(remainWeek * 7).ToOADate();
                            // The same value is subtracted on both sides, so this keeps the
                            // earliest candidate date.
                            if (triggerDate - currentTime.ToOADate() < earliestTrigger - currentTime.ToOADate())
                            {
                                earliestTrigger = triggerDate;
                            }
                        }
                    }

                    nextTriggerDate = DateTime.FromOADate(earliestTrigger);
                }
                else if (currentTrigger.Parameters[0] == "Monthly")
                {
                    DateTime from = DateTime.Parse(currentTrigger.Parameters[9]);

                    // Get which month range to run
                    if (from > currentTime)
                    {
                        // A later start date moves the search into the start date's month.
                        currentTime = from;
                    }

                    // Specified time
                    TimeSpan spanTime = TimeSpan.ParseExact(currentTrigger.Parameters[1], "hh\\:mm\\:ss", CultureInfo.InvariantCulture);

                    // If day type is working days
                    if (currentTrigger.Parameters[5] == "working day")
                    {
                        // Looks for the Nth weekday, Monday to Friday, of the month. finalRunDate
                        // moves one day per visited day, including the matching day, so after the
                        // loop it is one day past the match, and the step back below corrects
                        // this. Example: a month starting on Saturday with N = 1 visits Sat, Sun,
                        // Mon, breaks on Monday the 3rd with finalRunDate on the 4th, and the
                        // result is the 3rd.
                        int dayOrderOfMonth = Int32.Parse(currentTrigger.Parameters[4]);
                        DateTime firstDayOfMonth = new DateTime(currentTime.Year, currentTime.Month, 1);
                        DateTime lastDayOfMonth = new DateTime(firstDayOfMonth.Year, firstDayOfMonth.Month, DateTime.DaysInMonth(firstDayOfMonth.Year, firstDayOfMonth.Month));

                        int workingDayCount = 0;
                        DateTime finalRunDate = firstDayOfMonth;
                        for (DateTime x = firstDayOfMonth; x <= lastDayOfMonth; x = x.AddDays(1))
                        {
                            if (x.DayOfWeek != DayOfWeek.Saturday && x.DayOfWeek != DayOfWeek.Sunday)
                            {
                                workingDayCount++;
                            }

                            finalRunDate = finalRunDate.AddDays(1);
                            if (workingDayCount == dayOrderOfMonth)
                            {
                                break;
                            }
                        }

                        // If N is larger than the month's count of weekdays, the loop runs out
                        // with finalRunDate on the first of the next month, so this step back
                        // gives the month's last calendar day.
                        finalRunDate = finalRunDate.AddDays(-1);
                        finalRunDate = finalRunDate.Add(spanTime);

                        // The Nth weekday of this month at the set time is still ahead, so it is
                        // used. Otherwise the same count is done for the next month.
                        if (finalRunDate > currentTime)
                        {
                            nextTriggerDate = finalRunDate;
                        }
                        else
                        {
                            // The next month is taken from currentTime's month, which is the start
                            // date's month when the start is later.
                            firstDayOfMonth = new DateTime(currentTime.Year, currentTime.Month, 1).AddMonths(1);
                            lastDayOfMonth = new DateTime(firstDayOfMonth.Year, firstDayOfMonth.Month, DateTime.DaysInMonth(firstDayOfMonth.Year, firstDayOfMonth.Month));

                            workingDayCount = 0;
                            finalRunDate = firstDayOfMonth;
                            for (DateTime x = firstDayOfMonth; x <= lastDayOfMonth; x = x.AddDays(1))
                            {
                                if (x.DayOfWeek != DayOfWeek.Saturday && x.DayOfWeek != DayOfWeek.Sunday)
                                {
                                    workingDayCount++;
                                }

                                finalRunDate = finalRunDate.AddDays(1);
                                if (workingDayCount == dayOrderOfMonth)
                                {
                                    break;
                                }
                            }

                            finalRunDate = finalRunDate.AddDays(-1);
                            finalRunDate = finalRunDate.Add(spanTime);
                            nextTriggerDate = finalRunDate;
                        }
                    }
                    else
                    {

                        int dayOrderOfMonth = Int32.Parse(currentTrigger.Parameters[4]);

                        // The plain day-of-month case starts in currentTime's month (the start
                        // date's when that is later). A day number above the length of a month
                        // is that month's last day. When the day and its time have come or passed,
                        // the run moves to the same day next month.
                        DateTime month = new DateTime(currentTime.Year, currentTime.Month, 1);
                        do
                        {
                            // Example: day 31, time 09:00, currentTime 30 April 10:00. April gives
                            // 30 Apr 09:00, which has passed, so the loop continues and May gives
                            // 31 May 09:00.
                            nextTriggerDate = month.AddDays(Math.Min(dayOrderOfMonth, DateTime.DaysInMonth(month.Year, month.Month)) - 1).Add(spanTime);
                            month = month.AddMonths(1);
                        }
                        while (nextTriggerDate <= currentTime);
                    }
                }
                else if (currentTrigger.Parameters[0] == "Once")
                {
                    TimeSpan spanTime = TimeSpan.ParseExact(currentTrigger.Parameters[1], "hh\\:mm\\:ss", CultureInfo.InvariantCulture);
                    DateTime specDate = DateTime.Parse(currentTrigger.Parameters[9]);
                    specDate = specDate.Add(spanTime);
                    // Compared with the clock, not the currentTime argument. An already-passed
                    // moment gives the 9997 marker.
                    if (DateTime.Now < specDate)
                    {
                        nextTriggerDate = specDate;
                    }
                    else
                    {
                        nextTriggerDate = new DateTime(9997, 12, 31);
                    }
                }
                else if (currentTrigger.Parameters[0] == "High frequency")
                {
                    // Parameters[3] and [4] hold the first and last hour of the daily window.
                    // Parameters[6] and [7] hold the interval value and its unit: hour, minute or
                    // second.
                    DateTime start = DateTime.Parse(currentTrigger.Parameters[9]);
                    TimeSpan spanTime = TimeSpan.ParseExact(currentTrigger.Parameters[1], "hh\\:mm\\:ss", CultureInfo.InvariantCulture);
                    int hourStart = int.Parse(currentTrigger.Parameters[3]);
                    int hourEnd = int.Parse(currentTrigger.Parameters[4]);

                    start = start.Add(spanTime);
                    // The first run at the start date's set time, if still ahead, is returned at
                    // once. This return skips the Status reset at the end of the method.
                    if (start.Date.Add(spanTime) > DateTime.Now)
                    {
                        return start.Date.Add(spanTime);
                    }

                    // Break the days into a string array
                    string[] triggerDays = currentTrigger.Parameters[2].Split(',');

                    // Assign numerical values to the days
                    int[] intTriggerDays = { -1, -1, -1, -1, -1, -1, -1 };
                    // j packs the recognised days into the front of the array in list order. The
                    // scan below looks at all seven slots and skips the -1 entries.
                    int j = 0;
                    for (int i = 0; i < triggerDays.Length; i++)
                    {
                        if (triggerDays[i] == "Monday")
                        {
                            intTriggerDays[j] = 1;
                            j++;
                        }

                        if (triggerDays[i] == "Tuesday")
                        {
                            intTriggerDays[j] = 2;
                            j++;
                        }

                        if (triggerDays[i] == "Wednesday")
                        {
                            intTriggerDays[j] = 3;
                            j++;
                        }

                        if (triggerDays[i] == "Thursday")
                        {
                            intTriggerDays[j] = 4;
                            j++;
                        }

                        if (triggerDays[i] == "Friday")
                        {
                            intTriggerDays[j] = 5;
                            j++;
                        }

                        if (triggerDays[i] == "Saturday")
                        {
                            intTriggerDays[j] = 6;
                            j++;
                        }

                        if (triggerDays[i] == "Sunday")
                        {
                            intTriggerDays[j] = 0;
                            j++;
                        }
                    }

                    int dayNow = (int)currentTime.DayOfWeek;  // Sunday = 0, Monday = 1 to Saturday = 6
                    // earliestTriggerDate stays 1, an OADate at the end of 1899, only when no day
                    // is recognised. earliestGap starts far larger than any real gap.
                    double earliestTriggerDate = 1d;
                    double earliestGap = 9.999999E+6d;
                    DateTime triggerTime = DateTime.Today;
                    for (int i = 0; i < intTriggerDays.Length; i++)
                    {
                        if (intTriggerDays[i] != -1)
                        {
                            double triggerDate = 0d;
                            int remainingDaysInCurrentWeek = intTriggerDays[i] - dayNow;
                            // A weekday later in this week opens at hourStart on that day.
                            if (remainingDaysInCurrentWeek > 0)
                            {
                                // For example trigger day is Friday and today is Wednesday
                                triggerDate = currentTime.Date.AddDays(remainingDaysInCurrentWeek).AddHours(hourStart).ToOADate();
                            }
                            else if (remainingDaysInCurrentWeek == 0)
                            {
                                // For example trigger day is Thursday and today is Thursday, but time now is beyond the trigger time
                                if (currentTime.Hour > hourEnd)
                                {
                                    triggerDate = currentTime.Date.AddDays(7).AddHours(hourStart).ToOADate();
                                }
                                else if (currentTime.Hour < hourStart)
                                {
                                    triggerDate = currentTime.Date.AddHours(hourStart).ToOADate();
                                }
                                else
                                {
                                    // Inside today's window the candidate is the current time
                                    // itself; the interval rounding below then lines it up with
                                    // the series.
                                    triggerDate = currentTime.ToOADate();
                                }
                            }
                            else
                            {
                                // For example trigger day is Monday and today is Wednesday
                                triggerDate = currentTime.Date.AddDays(7 + remainingDaysInCurrentWeek).AddHours(hourStart).ToOADate();
                            }

                            // Gaps are measured from the clock, so the smallest one wins. A
                            // candidate in the past gives a negative gap and is preferred.
                            if (triggerDate - DateTime.Now.ToOADate() < earliestGap)
                            {
                                earliestTriggerDate = triggerDate;
                                earliestGap = triggerDate - DateTime.Now.ToOADate();
                            }
                        }
                    }

                    triggerTime = DateTime.FromOADate(earliestTriggerDate);

                    string frequencyUnit = currentTrigger.Parameters[7];
                    if (frequencyUnit == "second")
                    {
                        // For a seconds interval, Parameters[8] on the trigger is overwritten with
                        // "0" as a side effect.
                        currentTrigger.Parameters[8] = "0";
                    }

                    // A unit other than hour, minute or second leaves nextTriggerDate at
                    // 9999-12-31.
                    int frequencyValue = int.Parse(currentTrigger.Parameters[6]);
                    if (frequencyUnit == "hour")
                    {
                        // Rounds the time from start up to the next whole multiple of the
                        // interval; e.g. start 08:00, triggerTime 09:10 and a 30-minute interval
                        // give 70 + (30 - 10) = 90 minutes, so 09:30. An exact multiple is the run
                        // time itself.
                        nextTriggerDate = start.AddHours((triggerTime - start).TotalHours + (frequencyValue - (triggerTime - start).TotalHours % frequencyValue) % frequencyValue);
                    }
                    else if (frequencyUnit == "minute")
                    {
                        // Same rounding up in minutes. Example: start 08:00, triggerTime 08:07,
                        // interval 5 gives 7 + (5 - 2) % 5 = 10, so the run is 08:10.
                        nextTriggerDate = start.AddMinutes((triggerTime - start).TotalMinutes + (frequencyValue - (triggerTime - start).TotalMinutes % frequencyValue) % frequencyValue);
                    }
                    else if (frequencyUnit == "second")
                    {
                        // Same rounding up in seconds; an exact multiple adds (n - 0) % n = 0 and
                        // keeps triggerTime.
                        nextTriggerDate = start.AddSeconds((triggerTime - start).TotalSeconds + (frequencyValue - (triggerTime - start).TotalSeconds % frequencyValue) % frequencyValue);
                    }
                }

                // Reached only when no exception was thrown, so a past error message clears on the
                // next good pass.
                currentTrigger.Status = "";
            }
            catch (Exception e)
            {
                // Error marker. Status holds the exception message so it can be shown for the
                // trigger.
                nextTriggerDate = new DateTime(9998, 12, 31);
                currentTrigger.Status = e.Message;
            }

            return nextTriggerDate;
        }

        /// <summary>
        /// Fires on a file event named by Type: created, modified or deleted. Parameters[0] is the
        /// path, run through parseFormula, and Parameters[1] is the activation date. The result is
        /// the current time when the event is seen, 9999-12-31 when it is not, and 9998-12-31 on
        /// error. LastRun carries the state between polls.
        /// </summary>
        public DateTime triggerFile(Trigger currentTrigger, DateTime taskerStart)
        {
            DateTime nextTriggerDate = new DateTime(9999, 12, 31);
            try
            {
                // Default when LastRun is missing or "-", so that any file time counts as newer.
                DateTime lastRun = new DateTime(1900, 1, 1);
                if (currentTrigger.LastRun != null && currentTrigger.LastRun != "-")
                {
                    lastRun = DateTime.Parse(currentTrigger.LastRun);
                }

                DateTime activeDate = DateTime.Parse(currentTrigger.Parameters[1]);

                // Before the activation date nothing is checked and LastRun is left as it is.
                if (DateTime.Today < activeDate)
                {
                    return nextTriggerDate;
                }

                string filePath = utils.parseFormula(currentTrigger.Parameters[0]);

                if (currentTrigger.Type == "File created")
                {
                    // A * marks a wildcard in the file-name part. Only the directory's own files
                    // are listed with that pattern. On the first poll (LastRun null) the baseline
                    // is now, so files created before this poll do not fire.
                    if (filePath.Contains("*"))
                    {
                        if (currentTrigger.LastRun == null)
                        {
                            currentTrigger.LastRun = DateTime.Now.ToString();
                            lastRun = DateTime.Now;
                        }

                        DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(filePath));
                        foreach (FileInfo file in di.GetFiles(Path.GetFileName(filePath)))
                        {
                            // Files created before the scheduler started are ignored even when
                            // newer than LastRun.
                            if (file.CreationTime > taskerStart)
                            {
                                // Creation time is cut to whole seconds because LastRun is kept as
                                // a string without sub-second precision; without this the same
                                // file would seem newer than the saved LastRun and fire again.
                                // lastRun follows the newest file seen, so LastRun ends on it
                                // whatever the listing order.
                                if (file.CreationTime.AddTicks(-(file.CreationTime.Ticks % TimeSpan.TicksPerSecond)) > lastRun)
                                {
                                    nextTriggerDate = DateTime.Now;
                                    currentTrigger.LastRun = file.CreationTime.ToString();
                                    lastRun = file.CreationTime;
                                }
                            }
                        }
                    }
                    else
                    {
                        // For a single file, LastRun is set while the file exists and cleared when
                        // it is gone. The trigger therefore fires only on the first poll that sees
                        // a file created after the start, and fires again after a delete and a
                        // re-create.
                        if (File.Exists(filePath))
                        {
                            if (File.GetCreationTime(filePath) > taskerStart && currentTrigger.LastRun == null)
                            {
                                nextTriggerDate = DateTime.Now;
                            }

                            // One second ahead, so that after ToString cuts off the sub-seconds
                            // the stored time still lies after this moment.
                            currentTrigger.LastRun = DateTime.Now.AddSeconds(1).ToString();
                        } else
                        {
                            currentTrigger.LastRun = null;
                        }
                    }
                }
                else if (currentTrigger.Type == "File modified")
                {
                    if (filePath.Contains("*"))
                    {
                        if (currentTrigger.LastRun == null)
                        {
                            currentTrigger.LastRun = DateTime.Now.ToString();
                            lastRun = DateTime.Now;
                        }

                        DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(filePath));
                        foreach (FileInfo file in di.GetFiles(Path.GetFileName(filePath)))
                        {
                            // Only writes after the scheduler start count. The newest write seen
                            // becomes the new LastRun, cut to seconds as in the created case.
                            if (file.LastWriteTime > taskerStart)
                            {
                                if (file.LastWriteTime.AddTicks(-(file.LastWriteTime.Ticks % TimeSpan.TicksPerSecond)) > lastRun)
                                {
                                    nextTriggerDate = DateTime.Now;
                                    currentTrigger.LastRun = file.LastWriteTime.ToString();
                                    lastRun = file.LastWriteTime;
                                }
                            }
                        }
                    }
                    else
                    {
                        // For a missing file, GetLastWriteTime returns a date long past, so
                        // nothing fires. LastRun is moved one second ahead so the write just seen
                        // does not compare as newer on the next poll.
                        if (File.GetLastWriteTime(filePath) > taskerStart && File.GetLastWriteTime(filePath) > lastRun)
                        {
                            nextTriggerDate = DateTime.Now;
                            currentTrigger.LastRun = DateTime.Now.AddSeconds(1).ToString();
                        }
                    }
                }
                else if (currentTrigger.Type == "File deleted")
                {
                    if (filePath.Contains("*"))
                    {
                        DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(filePath));
                        if (currentTrigger.LastRun == null)
                        {
                            // For wildcard deletes, LastRun stores a file count, written as that
                            // many seconds after 1 Jan 1900. Example: 3 matching files are stored
                            // as 1900-01-01 00:00:03.
                            currentTrigger.LastRun = new DateTime(1900, 1, 1).AddSeconds(di.GetFiles(Path.GetFileName(filePath)).Length).ToString();
                            lastRun = new DateTime(1900, 1, 1).AddSeconds(di.GetFiles(Path.GetFileName(filePath)).Length);
                        }

                        double previousCount = (lastRun - new DateTime(1900, 1, 1)).TotalSeconds;
                        double currentCount = di.GetFiles(Path.GetFileName(filePath)).Length;

                        // Fires only when the count drops. Example: 5 to 4 fires, while 4 to 6
                        // does not fire and makes 6 the new baseline. A delete and a create
                        // between two polls leave the count the same and do not fire.
                        if (currentCount < previousCount)
                        {
                            nextTriggerDate = DateTime.Now;
                        }

                        currentTrigger.LastRun = new DateTime(1900, 1, 1).AddSeconds(currentCount).ToString();
                    }
                    else
                    {
                        // LastRun is set while the file is absent and cleared when it reappears,
                        // so each disappearance fires once. A file already absent at the first
                        // poll fires at once, because LastRun starts null.
                        if (!File.Exists(filePath))
                        {
                            if (currentTrigger.LastRun == null)
                            {
                                nextTriggerDate = DateTime.Now;
                            }

                            currentTrigger.LastRun = DateTime.Now.AddSeconds(1).ToString();
                        } else
                        {
                            currentTrigger.LastRun = null;
                        }
                    }
                }

                currentTrigger.Status = "";
            }
            catch (Exception e)
            {
                nextTriggerDate = DateTime.ParseExact("99981231", "yyyyMMdd", CultureInfo.InvariantCulture);
                currentTrigger.Status = e.Message;
            }

            return nextTriggerDate;
        }

        /// <summary>
        /// Fires after a watched task runs. Parameters[0] is the task ID and Parameters[1] the
        /// activation date. "Another task done" needs the task's Status to be "Active"; any other
        /// Type needs "Error". The task's LastRun must be later than both this trigger's LastRun
        /// and the scheduler start. Every task with a matching ID is checked, and an ID with no
        /// match leaves 9999-12-31.
        /// </summary>
        public DateTime triggerTask(Trigger currentTrigger, DateTime taskerStart, List<TaskConfig> userTasks)
        {
            DateTime nextTriggerDate = new DateTime(9999, 12, 31);
            try
            {
                DateTime activeDate = DateTime.Parse(currentTrigger.Parameters[1]);
                if (DateTime.Today < activeDate)
                {
                    return nextTriggerDate;
                }

                int taskId = int.Parse(currentTrigger.Parameters[0]);
                for (int i = 0; i < userTasks.Count; i++)
                {
                    if (userTasks[i].ID == taskId)
                    {
                        // Get start time of task
                        DateTime taskLastRun = DateTime.MinValue;
                        // A task with no run time is treated as the earliest date, so it never
                        // counts as having run after this trigger or the start.
                        if (userTasks[i].LastRun != null && userTasks[i].LastRun != "-")
                        {
                            taskLastRun = DateTime.Parse(userTasks[i].LastRun);
                        }

                        // Default used when this trigger has never fired, so any later task run
                        // counts.
                        DateTime triggerLastRun = new DateTime(2000, 1, 1);
                        if (currentTrigger.LastRun != null && currentTrigger.LastRun != "-")
                        {
                            triggerLastRun = DateTime.Parse(currentTrigger.LastRun);
                        }

                        if (currentTrigger.Type == "Another task done")
                        {
                            if (triggerLastRun < taskLastRun)
                            {
                                if (taskLastRun > taskerStart)
                                {
                                    if (userTasks[i].Status == "Active")
                                    {
                                        nextTriggerDate = DateTime.Now;
                                        // Stamping LastRun with now means the same task run does
                                        // not satisfy triggerLastRun < taskLastRun on later polls.
                                        currentTrigger.LastRun = DateTime.Now.ToString();
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (triggerLastRun < taskLastRun)
                            {
                                if (taskLastRun > taskerStart)
                                {
                                    if (userTasks[i].Status == "Error")
                                    {
                                        nextTriggerDate = DateTime.Now;
                                        currentTrigger.LastRun = DateTime.Now.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Error marker. This method leaves Status unchanged.
                nextTriggerDate = DateTime.ParseExact("99981231", "yyyyMMdd", CultureInfo.InvariantCulture);
            }

            return nextTriggerDate;
        }

        /// <summary>
        /// Runs the query in Parameters[1] against the ODBC account named in Parameters[0], at most
        /// once every Parameters[2] seconds. LastRun holds the check time followed by one digit:
        /// "1" if rows came back, "0" if none. The trigger fires only when the outcome turns from 0
        /// to 1, so a query that keeps returning rows fires once until it comes back empty.
        /// </summary>
        public DateTime triggerODBCQuery(Trigger currentTrigger, List<ODBCConnection> userODBCAccounts)
        {
            DateTime nextTriggerDate = new DateTime(9999, 12, 31);
            int adoOpened = 0;
            ADODB.Connection adoDatabase = null;
            try
            {
                string dbName = currentTrigger.Parameters[0];
                string preCheckQuery = currentTrigger.Parameters[1];
                int frequency = int.Parse(currentTrigger.Parameters[2]);

                DateTime lastCheckTime = new DateTime(2000, 1, 1);
                // Far in the past, so the first poll always checks. lastOutcome "0" makes rows on
                // the first check fire.
                lastCheckTime = lastCheckTime.AddMilliseconds(1);
                string lastOutcome = "0";
                if (currentTrigger.LastRun != null)
                {
                    // All but the last character is the time; the last character is the outcome
                    // digit.
                    lastCheckTime = DateTime.Parse(currentTrigger.LastRun.Substring(0, currentTrigger.LastRun.Length - 1));
                    lastOutcome = currentTrigger.LastRun.Substring(currentTrigger.LastRun.Length - 1, 1);
                }

                TimeSpan spanTime = DateTime.Now - lastCheckTime;
                // Too soon since the last check: LastRun is left unchanged and no query runs.
                if (spanTime.TotalSeconds < frequency)
                {
                    return nextTriggerDate;
                }

                ODBCConnection odbc = userODBCAccounts.Find(x => x.Name == dbName);
                string odbcString = "";
                // A missing account name leaves odbc null; the exception is caught below and gives
                // the 9998 error result.
                if (odbc.Encryption == "True")
                {
                    odbcString = utils.Unprotect(odbc.ConnectionString);
                }
                else
                {
                    odbcString = odbc.ConnectionString;
                }

                adoDatabase = new ADODB.Connection();
                adoDatabase.ConnectionString = odbcString;

                try
                {
                    // Sets the provider's Prompt property to ask only for required values missing
                    // from the connection string. A provider without this property throws, and
                    // that is ignored.
                    adoDatabase.Properties["Prompt"].Value = ConnectPromptEnum.adPromptCompleteRequired;
                }
                catch (Exception e)
                {
                }

                adoDatabase.Open();
                // Records that Open worked, so the catch below closes only a connection that was
                // opened.
                adoOpened = 1;

                // A client-side cursor lets RecordCount give a real row count.
                adoDatabase.CursorLocation = CursorLocationEnum.adUseClientBatch;

                // Open recordset to check if match
                Recordset recordSet = new Recordset();
                recordSet.Open(preCheckQuery, adoDatabase, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, -1);

                // Move to last record
                try
                {
                    // Walks the whole result so the count is complete. On an empty result these
                    // moves can fail; the failure is ignored and RecordCount stays 0.
                    recordSet.MoveLast();
                    recordSet.MoveFirst();
                }
                catch (Exception e)
                {
                }

                if (recordSet.RecordCount > 0)
                {
                    if (lastOutcome == "0")
                    {
                        nextTriggerDate = DateTime.Now;
                    }

                    // The current time and the new outcome digit are stored on every check,
                    // whether or not the trigger fired.
                    currentTrigger.LastRun = DateTime.Now.ToString() + "1";
                }
                else
                {
                    currentTrigger.LastRun = DateTime.Now.ToString() + "0";
                }

                recordSet.Close();
                adoDatabase.Close();
                currentTrigger.Status = "";
            }
            catch (Exception e)
            {
                nextTriggerDate = DateTime.ParseExact("99981231", "yyyyMMdd", CultureInfo.InvariantCulture);
                currentTrigger.Status = e.Message;
                if (adoOpened != 0)
                {
                    // Only the connection is closed on this path; an open recordset is left to the
                    // connection close.
                    adoDatabase.Close();
                }
            }

            return nextTriggerDate;
        }

        /// <summary>
        /// Fires when a new e-mail arrives whose subject and sender contain Parameters[2] and [3]
        /// (empty matches all) in the account Parameters[0], from the activation date
        /// Parameters[1] on, checking every Parameters[5] minutes. New means arrived since the
        /// later of the scheduler start and the last check; LastRun holds the last check time.
        /// Returns now when fired, 9999 when not, 9998 on error (message in Status).
        /// </summary>
        public DateTime triggerEmail(Trigger currentTrigger, DateTime schedulerStart, List<EmailAccount> userEmailAccounts)
        {
            DateTime nextTriggerDate = new DateTime(9999, 12, 31);
            try
            {
                DateTime activeDate = DateTime.Parse(currentTrigger.Parameters[1]);
                if (DateTime.Today < activeDate)
                {
                    return nextTriggerDate;
                }

                string account = currentTrigger.Parameters[0];
                string subject = currentTrigger.Parameters[2];
                string sender = currentTrigger.Parameters[3];
                int frequency = int.Parse(currentTrigger.Parameters[5]);

                // Mail is searched from the later of the scheduler start and the last check.
                DateTime since = schedulerStart;
                if (currentTrigger.LastRun != null && currentTrigger.LastRun != "-")
                {
                    DateTime lastCheckTime = DateTime.Parse(currentTrigger.LastRun);
                    // Checked less than Parameters[5] minutes ago: nothing is searched and LastRun
                    // stays.
                    if ((DateTime.Now - lastCheckTime).TotalMinutes < frequency)
                    {
                        return nextTriggerDate;
                    }
                    if (lastCheckTime > since)
                    {
                        since = lastCheckTime;
                    }
                }
                // Arrival times have whole seconds, as LastRun has; a mail in the same second as
                // the last check may fire twice rather than never.
                since = since.AddTicks(-(since.Ticks % TimeSpan.TicksPerSecond));
                // Taken before the search, so a mail arriving during the search is still after the
                // next poll's since value.
                DateTime checkTime = DateTime.Now;

                bool found = false;
                EmailAccount emailAccount = utils.getEmailAccount(account, userEmailAccounts);
                // An account whose Server is "Outlook" searches the local Outlook inbox through
                // interop; the other account fields are not used on this path.
                if (emailAccount.Server == "Outlook")
                {
                    Outlook.Application application = new Outlook.Application();
                    Outlook.NameSpace outlookNamespace = application.GetNamespace("MAPI");
                    Outlook.MAPIFolder inbox = outlookNamespace.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
                    // The "g" format has only minutes, in the current culture, so Restrict returns
                    // a rough set that can reach back into since's minute. The ReceivedTime check
                    // below applies the exact bound.
                    Outlook.Items items = inbox.Items.Restrict("[ReceivedTime] >= '" + since.ToString("g") + "'");
                    foreach (object item in items)
                    {
                        Outlook.MailItem mail = item as Outlook.MailItem;
                        // Subject and sender are matched case-insensitively as substrings, so an
                        // empty parameter matches every mail. Items that are not MailItem, such as
                        // meeting requests, are skipped.
                        if (mail != null && mail.ReceivedTime >= since
                            && mail.Subject.ToLower().Contains(subject.ToLower())
                            && mail.SenderEmailAddress.ToLower().Contains(sender.ToLower()))
                        {
                            found = true;
                        }
                    }
                }
                else
                {
                    MethodLibary methods = new MethodLibary();
                    using (ImapClient client = methods.connectIMAP(emailAccount))
                    {
                        // The inbox is opened read-only before searchInbox is asked for mail
                        // matching the same since, subject and sender; any result counts as found.
                        client.Inbox.Open(FolderAccess.ReadOnly);
                        found = methods.searchInbox(client, since, subject, sender).Count > 0;
                        client.Disconnect(true);
                    }
                }

                if (found)
                {
                    nextTriggerDate = DateTime.Now;
                }
                // Stored whether or not mail was found, so the next search starts from this check
                // and the frequency wait counts from it.
                currentTrigger.LastRun = checkTime.ToString();
                currentTrigger.Status = "";
            }
            catch (Exception e)
            {
                nextTriggerDate = DateTime.ParseExact("99981231", "yyyyMMdd", CultureInfo.InvariantCulture);
                currentTrigger.Status = e.Message;
            }

            return nextTriggerDate;
        }

        private void outlookSearch(Outlook.Search SearchObject)
        {
            outlookSearchComplete = true;
        }

    }
}
