/*
 * Works out, for each kind of task trigger, whether and when it should fire, and checks whether a
 * task may run at all. Every trigger method reads its settings as strings from fixed positions in
 * the trigger's Parameters array and returns a DateTime: either a real time to fire, or a
 * far-future date that means not now. File, task and query triggers keep state between calls in
 * their LastRun string, which each call reads and rewrites, so they are meant to be polled
 * repeatedly with the same Trigger object. Exceptions are caught inside each trigger method and
 * reported through the returned date and, in most methods, through the trigger's Status.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Mail;
using ADODB;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit;
using MailKit.Search;
using MimeKit;
using System.Data.SqlClient;
using System.Data.OleDb;

using Microsoft.Win32;
using System.Dynamic;
using CalvaRex;

namespace tasker
{
    /// <summary>
    /// The far-future returns have fixed meanings. 9999-12-31 means nothing fires on this call,
    /// 9998-12-31 means an exception was caught, and 9997-12-31 marks a one-off time trigger whose
    /// moment has passed. Callers can tell these three apart from a real firing time only by these
    /// values.
    /// </summary>
    class TriggerLibrary
    {
        /// <summary>
        /// Shared helper that expands path formulas for file triggers and decodes protected
        /// connection strings for query triggers.
        /// </summary>
        UtilLibrary utils = new UtilLibrary();

        /// <summary>
        /// Set to true by outlookSearch; nothing else in this class reads or clears it.
        /// </summary>
        private bool outlookSearchComplete;

        /// <summary>
        /// Returns false when any trigger rules the task out and true otherwise. Every trigger is
        /// checked, and none sets the result back to true, so a later passing trigger never undoes
        /// a failure. A task with no triggers is executable, and trigger types not named here never
        /// block it.
        /// </summary>
        public bool checkIfTaskExecutable(TaskConfig currentTask)
        {
            bool result = true;
            for (int i = 0; i < currentTask.Triggers.Count; i++)
            {
                // The path is used as written, without the formula expansion that triggerFile
                // applies. A missing file blocks the task.
                if (currentTask.Triggers[i].Type == "File created/modified" && !File.Exists(currentTask.Triggers[i].Parameters[0]))
                {
                    result = false;
                }
                if (currentTask.Triggers[i].Type == "Time")
                {
                    if (currentTask.Triggers[i].Parameters[0] == "Daily")
                    {
                        // Parameters[1] must be a time in HH:mm:ss form, or ParseExact throws and
                        // the exception leaves this method, which has no catch.
                        if (DateTime.Now.Date < DateTime.ParseExact(DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + " " + currentTask.Triggers[i].Parameters[1], "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture).Date)
                        {
                            result = false;
                        }
                    }

                    if (currentTask.Triggers[i].Parameters[0] == "Weekly")
                    {
                        // Parameters[2] is a comma list of English day names matched exactly
                        // against DayOfWeek.ToString. Split does not trim, so "Monday, Friday"
                        // with a space never matches Friday. Example: "Monday,Friday" on a
                        // Wednesday gives index -1 and blocks the task.
                        if (Array.IndexOf(currentTask.Triggers[i].Parameters[2].Split(','), DateTime.Today.DayOfWeek.ToString()) < 0)
                        {
                            result = false;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the next moment at or after currentTime when a time trigger fires, with the
        /// schedule kind chosen by Parameters[0]. Parameters[1] is the time of day as hh:mm:ss and
        /// Parameters[9] the start date in every kind; the other positions depend on the kind. An
        /// unknown kind leaves the 9999 date. Any parse or range error returns the 9998 date with
        /// the message in Status.
        /// </summary>
        public DateTime triggerTime(Trigger currentTrigger, DateTime currentTime)
        {
            DateTime nextTriggerDate = DateTime.ParseExact("99991231", "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                if (currentTrigger.Parameters[0] == "Daily")
                {
                    DateTime taskStart = DateTime.Parse(currentTrigger.Parameters[9]); //taskStart = task start date and beginning of repeat cycle
                    TimeSpan time = TimeSpan.ParseExact(currentTrigger.Parameters[1], "hh\\:mm\\:ss", CultureInfo.InvariantCulture); //time = first trigger time of day
                    int dayFrequency = int.Parse(currentTrigger.Parameters[10]); //dayFrequency = days between repetition (1 - every day, 2 - every second day, 7 - every week)

                    // Compared with today's date rather than currentTime. A start date after today
                    // fires first on that date at the set time.
                    if (taskStart > DateTime.Today)
                    {
                        nextTriggerDate = taskStart.Add(time);
                    }
                    else
                    {
                        // The days since the start, cut to whole days, give the position in the
                        // cycle. Example: start at midnight, dayFrequency 3, currentTime four days
                        // and ten hours later. 4 % 3 = 1, so 2 days remain, and the candidate is
                        // six days after the start at the set time.
                        int remainingDaysToNextTrigger = dayFrequency - Math.Abs((int)(currentTime - taskStart).TotalDays) % dayFrequency;
                        // A remainder of zero means today is a cycle day. Without this reset the
                        // candidate would jump a whole cycle ahead.
                        if (remainingDaysToNextTrigger == dayFrequency)
                        {
                            remainingDaysToNextTrigger = 0;
                        }
                        DateTime today = currentTime.Date;
                        today = today.AddDays(remainingDaysToNextTrigger);
                        nextTriggerDate = today.Add(time);
                        // When today's cycle time has already passed, the next cycle day is
                        // dayFrequency days on. Example: dayFrequency 3, time 08:00, checked at
                        // 09:00 on a cycle day. The candidate moves three days ahead, to 08:00.
                        if (nextTriggerDate < currentTime)
                        {
                            nextTriggerDate = nextTriggerDate.AddDays(dayFrequency);
                        }
                    }
                }
                else if (currentTrigger.Parameters[0] == "Weekly")
                {
                    DateTime taskStart = DateTime.Parse(currentTrigger.Parameters[9]); //taskStart = start of repeat cycle
                    int weekFrequency = int.Parse(currentTrigger.Parameters[10]); //weekFrequency = weeks between repetition (1 - every week, 2 - every second week)

                    //if currentTime was before taskStart then replace currentTime with taskStart
                    if (taskStart > currentTime)
                    {
                        // Starting the search at taskStart keeps a schedule from firing before it
                        // begins.
                        currentTime = taskStart;
                    }

                    // Weeks run from Monday to Sunday and are counted from 1 Jan 0001 (a Monday),
                    // so the count runs on across year ends.
                    Func<DateTime, DateTime> weekStart = d => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));
                    // Counts whole weeks since DateTime.MinValue, so two dates in the same
                    // Monday-to-Sunday week give the same number.
                    Func<DateTime, int> weekNumber = d => (weekStart(d) - DateTime.MinValue).Days / 7;

                    //get remaining weeks correspond to weekFrequency based from taskStart
                    int remainingWeeksToThisRepeatCycle = weekFrequency - Math.Abs(weekNumber(currentTime) - weekNumber(taskStart)) % weekFrequency;
                    // Example: weekFrequency 2 and currentTime one week after the start week give
                    // 2 - 1 = 1 week to move. In the start week, or two weeks on, the result is 2,
                    // which is reset to 0 so the search stays in the current week.
                    if (remainingWeeksToThisRepeatCycle == weekFrequency) //prevent getting weekFrequency as remainingWeeks
                    {
                        remainingWeeksToThisRepeatCycle = 0;
                    }

                    currentTime = currentTime.AddDays(remainingWeeksToThisRepeatCycle * 7); //move currentTime forward to next week and reset currentTime to first day of the week
                    if (remainingWeeksToThisRepeatCycle > 0)
                    {
                        // The search begins just before that week's Monday, so that every selected
                        // day and time in that week is still ahead.
                        currentTime = weekStart(currentTime).AddTicks(-1); //reset to Monday
                    }

                    //save integers of each selected week day to a temporary string
                    string[] triggerDays = currentTrigger.Parameters[2].Split(',');
                    // Slot i holds the weekday number of the i-th listed name, using the DayOfWeek
                    // numbering where Sunday is 0. Unrecognised names stay -1 and are skipped
                    // below.
                    int[] intTriggerDays = new int[] { -1, -1, -1, -1, -1, -1, -1 };
                    for (int i = 0; i < triggerDays.Length; i++)
                    {
                        if (triggerDays[i] == "Monday") { intTriggerDays[i] = 1; }
                        if (triggerDays[i] == "Tuesday") { intTriggerDays[i] = 2; }
                        if (triggerDays[i] == "Wednesday") { intTriggerDays[i] = 3; }
                        if (triggerDays[i] == "Thursday") { intTriggerDays[i] = 4; }
                        if (triggerDays[i] == "Friday") { intTriggerDays[i] = 5; }
                        if (triggerDays[i] == "Saturday") { intTriggerDays[i] = 6; }
                        if (triggerDays[i] == "Sunday") { intTriggerDays[i] = 0; }
                    }

                    TimeSpan time = TimeSpan.ParseExact(currentTrigger.Parameters[1], "hh\\:mm\\:ss", CultureInfo.InvariantCulture);
                    // Days are compared by their DayOfWeek number, so within this loop a week runs
                    // from Sunday to Saturday.
                    int dayOfWeek = (int)currentTime.DayOfWeek;
                    // Starts above any valid OLE Automation date value, so the first selected day
                    // always replaces it. If no name was recognised, it stays out of range,
                    // FromOADate throws, and the result is the 9998 error date.
                    double minTime = 99999999;
                    //loop through selected week days and calculate remaining time and apply to minTime if it's smaller than previous minTime
                    for (int i = 0; i < triggerDays.Length; i++)
                    {
                        if (intTriggerDays[i] != -1)
                        {
                            double remainingTime = 0;
                            // Example: Monday and Thursday at 09:00, with currentTime Wednesday
                            // 10:00 (dayOfWeek 3). Monday gives -2, so it lands five days ahead.
                            // Thursday gives 1, so tomorrow at 09:00 is kept as the earliest.
                            int remainingDays = intTriggerDays[i] - dayOfWeek;
                            if (remainingDays >= 0)
                            {
                                remainingTime = currentTime.Date.AddDays(remainingDays).Add(time).ToOADate(); //convert datetime difference to Double for easier comparison
                                // A slot today at or before the current time of day has passed, so
                                // the same day next week is used.
                                if (remainingDays == 0 && time <= currentTime.TimeOfDay)
                                {
                                    //if next trigger falls on currentTime shot, then add 1 week
                                    remainingTime = DateTime.FromOADate(remainingTime).AddDays(7).ToOADate();
                                }
                            }
                            else
                            {
                                remainingTime = currentTime.Date.AddDays(7 + remainingDays).Add(time).ToOADate();
                            }
                            // Each slot is pushed forward whole weeks until it lands in a week that
                            // fits the frequency counted from the start week.
                            int remainingWeeks = weekFrequency - Math.Abs(weekNumber(DateTime.FromOADate(remainingTime)) - weekNumber(taskStart)) % weekFrequency;
                            if (remainingWeeks == weekFrequency)
                            {
                                remainingWeeks = 0;
                            }
                            remainingTime = DateTime.FromOADate(remainingTime).AddDays(remainingWeeks * 7).ToOADate();
                            // Subtracting currentTime on both sides leaves a plain comparison of
                            // the two dates, so the earliest slot over all selected days wins.
                            if (remainingTime - currentTime.ToOADate() < minTime - currentTime.ToOADate())
                            {
                                minTime = remainingTime;
                            }
                        }

                    }
                    nextTriggerDate = DateTime.FromOADate(minTime);

                }
                else if (currentTrigger.Parameters[0] == "Monthly")
                {
                    DateTime taskStart = DateTime.Parse(currentTrigger.Parameters[9]); //taskStart = start of repeat cycle

                    // As in the weekly case, the search never begins before the start date.
                    if (taskStart > currentTime)
                    {
                        currentTime = taskStart;
                    }
                    TimeSpan time = TimeSpan.ParseExact(currentTrigger.Parameters[1], "hh\\:mm\\:ss", CultureInfo.InvariantCulture);

                    // The value "working day" in Parameters[5] picks the n-th Monday-to-Friday day
                    // of the month, with n taken from Parameters[4]. Any other value treats
                    // Parameters[4] as a calendar day.
                    if (currentTrigger.Parameters[5] == "working day")
                    {
                        int nthWeekDay = int.Parse(currentTrigger.Parameters[4]);

                        var firstDayOfMonth = new DateTime(currentTime.Year, currentTime.Month, 1);
                        var lastDayOfMonth = new DateTime(firstDayOfMonth.Year, firstDayOfMonth.Month, DateTime.DaysInMonth(firstDayOfMonth.Year, firstDayOfMonth.Month));

                        int workingDayCount = 0;
                        DateTime result = firstDayOfMonth;
                        // result advances one day for each day visited, so after the break it sits
                        // one day past the matching day. Example: in a month starting on Saturday
                        // with n 1, Saturday and Sunday do not count and the 3rd makes the count
                        // 1; result is the 4th and is moved back to the 3rd. If n exceeds the
                        // month's working days, the loop ends with result on the next month's
                        // first day, and the step back gives the month's last day.
                        for (DateTime day = firstDayOfMonth; day <= lastDayOfMonth; day = day.AddDays(1))
                        {
                            if (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday)
                            {
                                workingDayCount++;
                            }
                            result = result.AddDays(1);
                            if (workingDayCount == nthWeekDay)
                            {
                                break;
                            }
                        }
                        result = result.AddDays(-1).Add(time); //move back one day because result was advanced once more than counted

                        // The current month's day is used only while it is still ahead; otherwise
                        // the same count is redone for the following month.
                        if (result > currentTime)
                        {
                            nextTriggerDate = result; ;
                        }
                        else
                        {
                            // Built from currentTime's month plus one, so the result always lies
                            // after currentTime and needs no further check.
                            firstDayOfMonth = new DateTime(currentTime.Year, currentTime.Month, 1).AddMonths(1);
                            lastDayOfMonth = new DateTime(firstDayOfMonth.Year, firstDayOfMonth.Month, DateTime.DaysInMonth(firstDayOfMonth.Year, firstDayOfMonth.Month));

                            workingDayCount = 0;
                            result = firstDayOfMonth;
                            for (DateTime day = firstDayOfMonth; day <= lastDayOfMonth; day = day.AddDays(1))
                            {
                                if (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday)
                                {
                                    workingDayCount++;
                                }
                                result = result.AddDays(1);
                                if (workingDayCount == nthWeekDay)
                                {
                                    break;
                                }
                            }
                            result = result.AddDays(-1).Add(time); //move back one day because result was advanced once more than counted
                            nextTriggerDate = result;
                        }

                    }
                    else
                    {
                        int dayInMonth = int.Parse(currentTrigger.Parameters[4]);
                        // The search starts in currentTime's month (the start month when that is
                        // later). A dayInMonth larger than the days in a month is that month's
                        // last day. When the day and its time have come or passed, the run moves
                        // to the same day next month.
                        DateTime month = new DateTime(currentTime.Year, currentTime.Month, 1);
                        do
                        {
                            // Example: dayInMonth 31, time 08:00, currentTime in a 28-day
                            // February. Min gives 28, so the candidate is February 28 at 08:00. If
                            // that has passed, the next pass gives March 31 at 08:00.
                            nextTriggerDate = month.AddDays(Math.Min(dayInMonth, DateTime.DaysInMonth(month.Year, month.Month)) - 1).Add(time);
                            month = month.AddMonths(1);
                        }
                        while (nextTriggerDate <= currentTime);
                    }

                }

                else if (currentTrigger.Parameters[0] == "Once")
                {
                    // The date in Parameters[9] plus the time in Parameters[1]. It is compared
                    // with the clock, not with currentTime.
                    TimeSpan time = TimeSpan.ParseExact(currentTrigger.Parameters[1], "hh\\:mm\\:ss", CultureInfo.InvariantCulture);
                    DateTime date = DateTime.Parse(currentTrigger.Parameters[9]);
                    date = date.Add(time);
                    if (DateTime.Now < date)
                    {
                        nextTriggerDate = date;
                    }
                    else
                    {
                        // A past one-off time gets the 9997 date, which keeps it apart from the
                        // no-trigger and error dates.
                        nextTriggerDate = new DateTime(9997, 12, 31);
                    }
                }

                else if (currentTrigger.Parameters[0] == "High frequency")
                {
                    // Fires every Parameters[6] units of Parameters[7] ("hour", "minute" or
                    // "second") on a grid anchored at the start date plus the set time. Firing is
                    // limited to the hours Parameters[3] to Parameters[4] on the days listed in
                    // Parameters[2].
                    DateTime taskStart = DateTime.Parse(currentTrigger.Parameters[9]); //taskStart = start of repeat cycle

                    TimeSpan time = TimeSpan.ParseExact(currentTrigger.Parameters[1], "hh\\:mm\\:ss", CultureInfo.InvariantCulture);

                    int hourStart = int.Parse(currentTrigger.Parameters[3]);
                    int hourEnd = int.Parse(currentTrigger.Parameters[4]);
                    taskStart = taskStart.Add(time);

                    // Until the anchor is reached, the anchor itself is the first firing.
                    if (taskStart.Date.Add(time) > DateTime.Now)
                    {
                        nextTriggerDate = taskStart.Date.Add(time);
                        return nextTriggerDate;
                    }

                    //save integers of each selected week day to a temporary string
                    string[] triggerDays = currentTrigger.Parameters[2].Split(',');
                    int[] intTriggerDays = new int[] { -1, -1, -1, -1, -1, -1, -1 };
                    // j packs the recognised day numbers to the front of the array, so unused
                    // slots stay -1 at the end.
                    int j = 0; //use j to only include non null week day integers
                    for (int i = 0; i < triggerDays.Length; i++)
                    {
                        if (triggerDays[i] == "Monday") { intTriggerDays[j] = 1; j++; }
                        if (triggerDays[i] == "Tuesday") { intTriggerDays[j] = 2; j++; }
                        if (triggerDays[i] == "Wednesday") { intTriggerDays[j] = 3; j++; }
                        if (triggerDays[i] == "Thursday") { intTriggerDays[j] = 4; j++; }
                        if (triggerDays[i] == "Friday") { intTriggerDays[j] = 5; j++; }
                        if (triggerDays[i] == "Saturday") { intTriggerDays[j] = 6; j++; }
                        if (triggerDays[i] == "Sunday") { intTriggerDays[j] = 0; j++; }
                    }


                    int dayOfWeek = (int)currentTime.DayOfWeek;
                    double minTime = 1;
                    double minRemainingTime = 9999999;
                    DateTime result = DateTime.Today;
                    //loop through selected week days and calculate remaining time and apply to minTime if it's smaller than previous minTime
                    for (int i = 0; i < intTriggerDays.Length; i++)
                    {
                        if (intTriggerDays[i] != -1)
                        {
                            double remainingTime = 0;
                            int remainingDays = intTriggerDays[i] - dayOfWeek;
                            // Finds the earliest moment inside the hour window for each day. A
                            // later day in the week opens at hourStart, an earlier day opens at
                            // hourStart next week, and today depends on where the current hour
                            // lies.
                            if (remainingDays > 0)
                            {
                                remainingTime = currentTime.Date.AddDays(remainingDays).AddHours(hourStart).ToOADate(); //convert datetime to double for easier comparison
                            }
                            else if (remainingDays == 0)
                            {
                                // Hours are compared as whole numbers, so the window stays open
                                // through the whole hourEnd hour. With hourEnd 17, a time of 17:45
                                // still counts as inside and returns currentTime itself.
                                if (currentTime.Hour > hourEnd)
                                {
                                    //if next trigger falls on currentTime shot, then add 1 week
                                    remainingTime = currentTime.Date.AddDays(7).AddHours(hourStart).ToOADate();
                                }
                                else if (currentTime.Hour < hourStart)
                                {
                                    remainingTime = currentTime.Date.AddHours(hourStart).ToOADate();
                                }
                                else
                                { remainingTime = currentTime.ToOADate(); }
                            }
                            else
                            {
                                remainingTime = currentTime.Date.AddDays(7 + remainingDays).AddHours(hourStart).ToOADate();
                            }

                            // Measured from the clock rather than currentTime. The day with the
                            // smallest difference is kept.
                            double timeDifference = remainingTime - DateTime.Now.ToOADate();
                            if (timeDifference < minRemainingTime)
                            {
                                minTime = remainingTime;
                                minRemainingTime = timeDifference;
                            }
                        }

                    }
                    result = DateTime.FromOADate(minTime); //convert Double back to DateTime

                    string frequencyUnit = currentTrigger.Parameters[7];
                    // The shared trigger's Parameters[8] is overwritten with "0" whenever the unit
                    // is seconds.
                    if (frequencyUnit == "second")
                        currentTrigger.Parameters[8] = "0";

                    int frequency = int.Parse(currentTrigger.Parameters[6]);
                    if (frequencyUnit == "hour")
                    {
                        // Elapsed units since the anchor, plus one step, minus the remainder, give
                        // the first grid point strictly after result.
                        double startAtFreq = (result - taskStart).TotalHours + frequency;
                        double roundOffFreq = startAtFreq - (result - taskStart).TotalHours % frequency;
                        nextTriggerDate = taskStart.AddHours(roundOffFreq);
                    }
                    else if (frequencyUnit == "minute")
                    {
                        // Example: anchor 08:00, frequency 15 minutes, result 09:07. 67 + 15 - 67
                        // % 15 = 82 - 7 = 75 minutes, so the trigger fires at 09:15. A result
                        // exactly at 09:15 gives 75 + 15 - 0 = 90, so 09:30.
                        double startAtFreq = (result - taskStart).TotalMinutes + frequency;
                        double roundOffFreq = startAtFreq - (result - taskStart).TotalMinutes % frequency;
                        nextTriggerDate = taskStart.AddMinutes(roundOffFreq);
                    }
                    else if (frequencyUnit == "second")
                    {
                        double startAtFreq = (result - taskStart).TotalSeconds + frequency;

                        double roundOffFreq = startAtFreq - (result - taskStart).TotalSeconds % frequency;
                        nextTriggerDate = taskStart.AddSeconds(roundOffFreq);
                    }
                }

                // Reached only when every step of the chosen kind succeeded.
                currentTrigger.Status = "";
            }
            catch (Exception ex)
            {
                nextTriggerDate = new DateTime(9998, 12, 31);
                currentTrigger.Status = ex.Message;
            }
            return nextTriggerDate;
        }

        /// <summary>
        /// Returns now when a file event is seen on this call and the 9999 date otherwise.
        /// Parameters[0] is a path formula expanded by utils.parseFormula, possibly with a *
        /// pattern in its file name. Parameters[1] is the date from which the trigger is active.
        /// LastRun records what the previous call saw and is rewritten here, so each event fires
        /// only once.
        /// </summary>
        public DateTime triggerFile(Trigger currentTrigger, DateTime taskerStart)
        {
            DateTime nextTriggerDate = new DateTime(9999, 12, 31);
            try
            {
                // A LastRun that is null or "-" means no earlier run, and the 1900 default lets
                // any file time count.
                DateTime lastExecution = new DateTime(1900, 1, 1);
                if (currentTrigger.LastRun != null && currentTrigger.LastRun != "-")
                {
                    lastExecution = DateTime.Parse(currentTrigger.LastRun);
                }
                DateTime activeDate = DateTime.Parse(currentTrigger.Parameters[1]);
                // Before the active date the method returns at once, without touching LastRun or
                // Status.
                if (DateTime.Today >= activeDate)
                {
                    string filePath = utils.parseFormula(currentTrigger.Parameters[0]);
                    if (currentTrigger.Type == "File created")
                    {
                        if (filePath.Contains("*"))
                        {
                            // On the first call the current time becomes the baseline, so files
                            // created before this call do not fire.
                            if (currentTrigger.LastRun == null)
                            {
                                currentTrigger.LastRun = DateTime.Now.ToString();
                                lastExecution = DateTime.Now;
                            }
                            DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(filePath));
                            FileInfo[] Files = d.GetFiles(Path.GetFileName(filePath));
                            foreach (FileInfo file in Files)
                            {
                                if (file.CreationTime > taskerStart) //ignore any files that created before tasker start
                                {
                                    // The creation time is cut to whole seconds because LastRun is
                                    // read back from default ToString text, which has no fraction
                                    // of a second. A file created at 10:00:05.3 and stored as
                                    // "10:00:05" would otherwise fire again on every call.
                                    if (file.CreationTime.AddTicks(-(file.CreationTime.Ticks % TimeSpan.TicksPerSecond)) > lastExecution)
                                    {
                                        nextTriggerDate = DateTime.Now;
                                        // lastExecution follows the newest matching file, so
                                        // LastRun ends on it whatever the enumeration order.
                                        currentTrigger.LastRun = file.CreationTime.ToString();
                                        lastExecution = file.CreationTime;
                                    }

                                }
                            }
                        }
                        else
                        {
                            if (File.Exists(filePath))
                            {
                                // A null LastRun means the previous call did not see the file. So
                                // a file present now and created after taskerStart fires once, and
                                // LastRun stays set until the file is gone.
                                if (File.GetCreationTime(filePath) > taskerStart && currentTrigger.LastRun == null)
                                {
                                    nextTriggerDate = DateTime.Now;
                                }
                                currentTrigger.LastRun = DateTime.Now.AddSeconds(1).ToString();
                            }
                            else
                            {
                                // Clearing LastRun lets a recreated file fire again.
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
                                lastExecution = DateTime.Now;
                            }
                            DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(filePath));
                            FileInfo[] Files = d.GetFiles(Path.GetFileName(filePath));
                            foreach (FileInfo file in Files)
                            {
                                if (file.LastWriteTime > taskerStart) //ignore any files that modified before tasker start
                                {
                                    // The same whole-second cut as for created files keeps a
                                    // recorded write from firing twice.
                                    if (file.LastWriteTime.AddTicks(-(file.LastWriteTime.Ticks % TimeSpan.TicksPerSecond)) > lastExecution)
                                    {
                                        nextTriggerDate = DateTime.Now;
                                        currentTrigger.LastRun = file.LastWriteTime.ToString();
                                        lastExecution = file.LastWriteTime;
                                    }

                                }
                            }
                        }
                        else
                        {
                            // Fires on a write newer than both taskerStart and the last recorded
                            // write.
                            if (File.GetLastWriteTime(filePath) > taskerStart && File.GetLastWriteTime(filePath) > lastExecution)
                            {
                                nextTriggerDate = DateTime.Now;
                                // A second is added because the stored text drops fractions.
                                // Example: a write at 10:00:05.5 seen at 10:00:05.9 would
                                // otherwise be stored as "10:00:05" and fire again; with the added
                                // second it is stored as "10:00:06".
                                currentTrigger.LastRun = DateTime.Now.AddSeconds(1).ToString();
                            }
                        }
                    }
                    else if (currentTrigger.Type == "File deleted")
                    {
                        if (filePath.Contains("*"))
                        {
                            DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(filePath));
                            if (currentTrigger.LastRun == null)
                            {
                                // Here LastRun holds the matching file count as seconds after
                                // 1900-01-01, not a time. Example: five files are stored as
                                // 00:00:05 on that day. The first call only records the count.
                                currentTrigger.LastRun = (new DateTime(1900, 1, 1)).AddSeconds(d.GetFiles(Path.GetFileName(filePath)).Length).ToString();
                                lastExecution = (new DateTime(1900, 1, 1)).AddSeconds(d.GetFiles(Path.GetFileName(filePath)).Length);
                            }

                            double lastFileCount = (lastExecution - new DateTime(1900, 1, 1)).TotalSeconds;
                            double fileCount = d.GetFiles(Path.GetFileName(filePath)).Length;
                            // Fires when there are fewer files than last time. The new count is
                            // stored on every call, so a rise followed by a fall fires again.
                            if (fileCount < lastFileCount)
                            {
                                nextTriggerDate = DateTime.Now;
                            }
                            currentTrigger.LastRun = (new DateTime(1900, 1, 1)).AddSeconds(fileCount).ToString();
                        }
                        else
                        {
                            if (!File.Exists(filePath))
                            {
                                // Fires when the file is missing and the previous call saw it. A
                                // file already missing on the first call also fires, because
                                // LastRun starts as null.
                                if (currentTrigger.LastRun == null)
                                {
                                    nextTriggerDate = DateTime.Now;
                                }
                                currentTrigger.LastRun = DateTime.Now.AddSeconds(1).ToString();
                            }
                            else
                            {
                                // Clearing LastRun while the file exists arms the trigger for its
                                // next deletion.
                                currentTrigger.LastRun = null;
                            }
                        }
                    }
                    currentTrigger.Status = "";
                }
                else return nextTriggerDate;
            }
            catch (Exception ex)
            {
                nextTriggerDate = DateTime.ParseExact("99981231", "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                currentTrigger.Status = ex.Message;
            }
            return nextTriggerDate;
        }

        /// <summary>
        /// Returns now when the task whose ID is in Parameters[0] has finished a run since this
        /// trigger last fired; Parameters[1] is the active date. The type "Another task done" needs
        /// the watched task to be Active, and any other type needs it to be in Error. Every task in
        /// userTasks with that ID is checked.
        /// </summary>
        public DateTime triggerTask(Trigger currentTrigger, DateTime taskerStart, List<TaskConfig> userTasks)
        {
            DateTime nextTriggerDate = new DateTime(9999, 12, 31);
            try
            {
                DateTime activeDate = DateTime.Parse(currentTrigger.Parameters[1]);
                if (DateTime.Today >= activeDate)
                {
                    int triggerTaskId = int.Parse(currentTrigger.Parameters[0]);
                    for (int i = 0; i < userTasks.Count; i++)
                    {
                        if (userTasks[i].ID == triggerTaskId)
                        {
                            //CHECK IF TASK DONE PROPERLY
                            // A task that has never run counts as the earliest date, so it never
                            // counts as having run after this trigger or the start.
                            DateTime lastTaskExecution = DateTime.MinValue;
                            if (userTasks[i].LastRun != null && userTasks[i].LastRun != "-")
                            {
                                lastTaskExecution = DateTime.Parse(userTasks[i].LastRun);
                            }

                            // With no LastRun of its own, the trigger uses 2000-01-01, so any
                            // watched run after taskerStart counts.
                            DateTime lastExecution = new DateTime(2000, 1, 1);
                            if (currentTrigger.LastRun != null && currentTrigger.LastRun != "-")
                            {
                                lastExecution = DateTime.Parse(currentTrigger.LastRun);
                            }

                            if (currentTrigger.Type == "Another task done")
                            { //if the latest task execution is later than current trigger last run and is later than tasker start and the task status is Active
                                // Storing now as LastRun keeps the same watched run from firing
                                // twice.
                                if (lastExecution < lastTaskExecution && lastTaskExecution > taskerStart && userTasks[i].Status == "Active")
                                {
                                    nextTriggerDate = DateTime.Now;
                                    currentTrigger.LastRun = DateTime.Now.ToString();
                                }
                            }
                            else
                            {   //if the latest task execution is later than current trigger last run and is later than tasker start and the task status is Error
                                if (lastExecution < lastTaskExecution && lastTaskExecution > taskerStart && userTasks[i].Status == "Error")
                                {
                                    nextTriggerDate = DateTime.Now;
                                    currentTrigger.LastRun = DateTime.Now.ToString();
                                }
                            }
                        }
                    }
                }
                else return nextTriggerDate;

            }
            catch (Exception)
            {
                // Unlike the other trigger methods, this one leaves Status unchanged on failure.
                nextTriggerDate = DateTime.ParseExact("99981231", "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            }
            return nextTriggerDate;
        }

        /// <summary>
        /// Runs a query against a named ODBC account no more often than every Parameters[2]
        /// seconds. It fires when the query returns rows after a check that returned none. LastRun
        /// holds the check time with one digit appended: 1 if the last query had rows, 0 if it had
        /// none.
        /// </summary>
        public DateTime triggerODBCQuery(Trigger currentTrigger, List<ODBCConnection> userODBCAccounts)
        {
            DateTime nextTriggerDate = new DateTime(9999, 12, 31);
            int opened = 0;
            ADODB.Connection cn = null;
            try
            {
                //TRIGGER DETAILS
                //0-dB name
                //1-query
                //2-Frequency seconds

                string dbName = currentTrigger.Parameters[0];
                string sqlQuery = currentTrigger.Parameters[1];
                int frequency = int.Parse(currentTrigger.Parameters[2]);
                // With no LastRun the check is due at once, and the outcome "0" lets the first
                // query with rows fire.
                DateTime lastRun = new DateTime(2000, 1, 1);
                lastRun = lastRun.AddMilliseconds(1);
                string lastOutcome = "0";
                if (currentTrigger.LastRun != null)
                {
                    // The last character is the outcome digit, and the text before it is the check
                    // time.
                    lastRun = DateTime.Parse(currentTrigger.LastRun.Substring(0, currentTrigger.LastRun.Length - 1));
                    lastOutcome = currentTrigger.LastRun.Substring(currentTrigger.LastRun.Length - 1, 1);
                }
                // When the check is not yet due, the method returns the 9999 date without opening
                // a connection or changing LastRun.
                if ((DateTime.Now - lastRun).TotalSeconds < frequency)
                {//move to next if frequency is not due
                    return nextTriggerDate;
                }

                ODBCConnection connectionDetail = userODBCAccounts.Find(x => x.Name == dbName);
                string conString = "";
                // Encryption is compared as the string "True", and only then is the stored string
                // decoded.
                if (connectionDetail.Encryption == "True")
                {
                    conString = utils.Unprotect(connectionDetail.ConnectionString);
                }
                else
                {
                    conString = connectionDetail.ConnectionString;
                }

                cn = new ADODB.Connection();
                cn.ConnectionString = conString;
                try
                {//Ignore any properties that not supported by servers
                    cn.Properties["Prompt"].Value = ConnectPromptEnum.adPromptCompleteRequired;
                }
                catch (Exception)
                {

                }

                // The empty user and password and the options value -1 leave all connection
                // settings to the connection string.
                cn.Open("", "", "", -1);
                // Tells the catch whether there is an open connection to close.
                opened = 1;

                cn.CursorLocation = CursorLocationEnum.adUseClient; //client-side cursor so that RecordCount is available
                ADODB.Recordset rs = new ADODB.Recordset();
                rs.Open(sqlQuery, cn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, -1);
                try
                {
                    // Moving to the end and back lets the client-side recordset report its full
                    // count. Errors here, for example on an empty result, are ignored.
                    rs.MoveLast();
                    rs.MoveFirst();
                }
                catch (Exception)
                {

                }

                if (rs.RecordCount > 0)
                {
                    // Only a change from no rows to rows fires. Example: outcomes 0, 1, 1, 0, 1
                    // fire on the second and fifth checks.
                    if (lastOutcome == "0")
                    {
                        nextTriggerDate = DateTime.Now;
                    }
                    currentTrigger.LastRun = DateTime.Now.ToString() + "1";
                }
                else
                {
                    // Records an empty result, so the next query with rows fires.
                    currentTrigger.LastRun = DateTime.Now.ToString() + "0";
                }

                rs.Close();
                cn.Close();
                currentTrigger.Status = "";
            }
            catch (Exception ex)
            {
                // Any failure, including an unknown connection name, leaves LastRun as it was, so
                // the query is retried on the next call, and returns the 9998 error date with the
                // message in Status.
                nextTriggerDate = DateTime.ParseExact("99981231", "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                currentTrigger.Status = ex.Message;
                if (opened != 0)
                {
                    cn.Close();
                }
            }
            return nextTriggerDate;
        }

        /// <summary>
        /// Only sets outlookSearchComplete to true; the search object passed in is not read.
        /// </summary>
        private void outlookSearch(Microsoft.Office.Interop.Outlook.Search SearchObject)
        {//This is outlooks search async function
            outlookSearchComplete = true;
        }
    }
}
