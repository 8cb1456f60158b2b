/*
 * Exercises the checks, card texts and run-time rules behind the task editors by building Method
 * and Trigger objects in memory and handing them straight to UtilLibrary, the unqualified
 * TriggerLibrary and tasker.TriggerLibrary. The helpers fill the positional Parameters lists in
 * the slot order the tests rely on, so each test changes only the slots its case reads. Run times
 * come back as DateTime values, and a year of 9999 marks that no run is due. Only the file trigger
 * test touches the disk, in a throwaway temp folder; the task trigger reads a task list built
 * inline.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using tasker;
using Xunit;

namespace CalvaRex.Tests
{
    /// <summary>
    /// The checks and texts behind the action and trigger editors: what AddMethod and AddTrigger
    /// accept, the weekly day order AddTask stores and the attachment rows of an e-mail action;
    /// and the run times TriggerLibrary gives the triggers they save.
    /// </summary>
    public class EditorTests
    {
        /// <summary>
        /// One UtilLibrary serves every check; xUnit builds a fresh instance of the test class for
        /// each test, so nothing carries over between tests.
        /// </summary>
        private readonly UtilLibrary utils = new UtilLibrary();
        /// <summary>
        /// Both paths are only used as text; no test in this file creates these files.
        /// </summary>
        private readonly string source = Path.Combine(Path.GetTempPath(), "in", "report.txt");
        private readonly string target = Path.Combine(Path.GetTempPath(), "out", "report.txt");

        /// <summary>
        /// Parameters keep the given order, so slot 0 is the first argument after the type; a null
        /// type is passed through as it is for the refusal case.
        /// </summary>
        private static Method action(string type, params string[] parameters)
        {
            return new Method { Type = type, Parameters = new ObservableCollection<string>(parameters) };
        }

        /// <summary>
        /// Builds an "On time" trigger with eleven slots: 0 recurrence, 1 time of day, 2
        /// comma-separated weekdays, 9 a start date of today in short date form and 10 a cycle
        /// count of "1". Slots 3 to 8 start empty, and the tests fill the ones their recurrence
        /// needs.
        /// </summary>
        private static Trigger timeTrigger(string recurrence, string time, string days)
        {
            return new Trigger
            {
                Type = "On time",
                Parameters = new ObservableCollection<string> { recurrence, time, days, "", "", "", "", "", "", DateTime.Now.ToShortDateString(), "1" }
            };
        }

        [Fact]
        public void CompleteActionsAreAccepted()
        {
            // A file action's slots are mode, source, target, overwrite flag and one spare; Copy
            // with all of them filled passes.
            Assert.True(utils.validateMethod(action("Copy / move / delete file", "Copy", source, target, "true", "")));
            // Delete passes with an empty target, where Copy with an empty target is refused
            // below.
            Assert.True(utils.validateMethod(action("Copy / move / delete file", "Delete", source, "", "true", "")));
            // Sender in slot 0, recipient in slot 1 and a subject are enough; the other slots may
            // stay empty.
            Assert.True(utils.validateMethod(action("Send email with plain text", "me@example.org", "you@example.org", "", "", "Report", "", "", "False", "", "")));
            // The text import reads source, a one-character separator and target.
            Assert.True(utils.validateMethod(action("Transfer text file data to Excel", source, ";", target, "", "", "true")));
            // "No action" passes with every slot empty.
            Assert.True(utils.validateMethod(action("No action", "", "", "", "", "")));
        }

        [Fact]
        public void IncompleteActionsAreRefused()
        {
            // Copy and move need a target; only delete does without.
            Assert.False(utils.validateMethod(action("Copy / move / delete file", "Copy", source, "", "true", "")));
            // The same e-mail with an empty recipient slot is refused.
            Assert.False(utils.validateMethod(action("Send email with plain text", "me@example.org", "", "", "", "Report", "", "", "False", "", "")));
            // An ODBC action with an empty slot 0 is refused even though its SQL text is filled.
            Assert.False(utils.validateMethod(action("Run ODBC database SQL / stored procedure", "", "select 1", "", "", "", "")));
            // The text import splits on exactly one character.
            Assert.False(utils.validateMethod(action("Transfer text file data to Excel", source, ";;", target, "", "", "true")));
            // A null type makes validateMethod return false.
            Assert.False(utils.validateMethod(action(null, "", "", "", "", "")));
        }

        [Fact]
        public void CardTextsComeFromTheParameters()
        {
            // Move mode of the combined file action, used for both the heading and the subheading.
            Method copy = action("Copy / move / delete file", "Move", source, target, "true", "");

            // The heading names the chosen mode instead of the combined type: "Move" gives "Move
            // file".
            Assert.Equal("Move file", utils.getSimplifiedMethodType(copy));
            // The subheading joins source and target with " -> ".
            Assert.Equal(source + " -> " + target, utils.getMethodDescription(copy, "subheading"));
        }

        [Fact]
        public void MouseMovesNeedPixelNumbersOrFormulas()
        {
            // Two whole numbers for x and y pass, and the subheading shows them as "To x, y".
            Assert.True(utils.validateMethod(action("Move the mouse", "640", "480", "", "", "")));
            Assert.Equal("To 640, 480", utils.getMethodDescription(action("Move the mouse", "640", "480", "", "", ""), "subheading"));
            // A missing y, or a word where a number belongs, is refused.
            Assert.False(utils.validateMethod(action("Move the mouse", "640", "", "", "", "")));
            Assert.False(utils.validateMethod(action("Move the mouse", "left", "480", "", "", "")));
            // moveMouse evaluates formulas, so a formula is accepted too.
            Assert.True(utils.validateMethod(action("Move the mouse", "=320*2", "480", "", "", "")));
        }

        [Fact]
        public void TimeTriggersNeedTheirRecurrenceFields()
        {
            // A daily trigger needs only its time; a weekly one also needs at least one day in
            // slot 2.
            Assert.True(utils.validateTrigger(timeTrigger("Daily", "08:30:00", "")));
            Assert.True(utils.validateTrigger(timeTrigger("Weekly", "08:30:00", "Monday,Friday")));
            // The description lists the stored days separated by ", " instead of the raw commas.
            Assert.Equal("Weekly on Monday, Friday at 08:30:00", utils.getTriggerDescription(timeTrigger("Weekly", "08:30:00", "Monday,Friday"), "subheading"));

            // A weekly trigger without days, or a time the scheduler cannot read, is refused.
            Assert.False(utils.validateTrigger(timeTrigger("Weekly", "08:30:00", "")));
            Assert.False(utils.validateTrigger(timeTrigger("Daily", "8.30", "")));
            // A file trigger with an empty path in slot 0 is refused even though its start date is
            // set.
            Assert.False(utils.validateTrigger(new Trigger { Type = "File created", Parameters = new ObservableCollection<string> { "", DateTime.Now.ToShortDateString() } }));
            // triggerEmail reads its check interval from Parameters[5].
            Assert.False(utils.validateTrigger(new Trigger { Type = "Email received", Parameters = new ObservableCollection<string> { "me@example.org", "", "", "", "", "" } }));
        }

        [Fact]
        public void WeeklyDaysAreStoredInWeekOrder()
        {
            // Days come back Monday first and Sunday last, whatever order they were given in:
            // Sunday moves from the front to the end. Empty input stays empty.
            Assert.Equal("Monday,Wednesday,Sunday", utils.orderTimeTriggerWeekly("Sunday,Monday,Wednesday"));
            Assert.Equal("", utils.orderTimeTriggerWeekly(""));
        }

        [Fact]
        public void MonthlyCalendarDayRunsFromTheStartMonth()
        {
            // The start date lies far ahead of DateTime.Now, so each result depends only on the
            // start date, slot 5's "calendar day" rule and the day number in slot 4.
            TriggerLibrary triggers = new TriggerLibrary();
            Trigger monthly = timeTrigger("Monthly", "08:00:00", "");
            monthly.Parameters[5] = "calendar day";
            monthly.Parameters[9] = new DateTime(2099, 2, 15).ToShortDateString();

            monthly.Parameters[4] = "20";
            // Day 20 comes after start day 15, so the first run is in the start month itself, at
            // the 08:00 time from slot 1.
            Assert.Equal(new DateTime(2099, 2, 20, 8, 0, 0), triggers.triggerTime(monthly, DateTime.Now));
            // A day past the month's end is its last day; a day before the start is next month's.
            monthly.Parameters[4] = "31";
            // That February has 28 days, so day 31 clamps to the 28th.
            Assert.Equal(new DateTime(2099, 2, 28, 8, 0, 0), triggers.triggerTime(monthly, DateTime.Now));
            monthly.Parameters[4] = "10";
            // Day 10 comes before start day 15, so the first run moves to the following month.
            Assert.Equal(new DateTime(2099, 3, 10, 8, 0, 0), triggers.triggerTime(monthly, DateTime.Now));

            // The older library counts the same days.
            tasker.TriggerLibrary older = new tasker.TriggerLibrary();
            // Slot 4 still holds "10" here, so the older library is checked on the next-month case
            // first and then on the clamp.
            Assert.Equal(new DateTime(2099, 3, 10, 8, 0, 0), older.triggerTime(monthly, DateTime.Now));
            monthly.Parameters[4] = "31";
            Assert.Equal(new DateTime(2099, 2, 28, 8, 0, 0), older.triggerTime(monthly, DateTime.Now));
        }

        [Fact]
        public void WeeklyRunsInItsCycleWeeks()
        {
            TriggerLibrary triggers = new TriggerLibrary();
            tasker.TriggerLibrary older = new tasker.TriggerLibrary();
            Trigger everyTwoWeeks = timeTrigger("Weekly", "08:00:00", "Monday");
            // The start date is a Monday. With "2" in slot 10 the cycle weeks are the start week,
            // the third week, the fifth and so on.
            everyTwoWeeks.Parameters[9] = new DateTime(2030, 6, 3).ToShortDateString();
            everyTwoWeeks.Parameters[10] = "2";
            // From an off week's afternoon, the next cycle week's Monday morning is still ahead;
            // a day already past in a cycle week runs in the next cycle week.
            Assert.Equal(new DateTime(2030, 6, 17, 8, 0, 0), triggers.triggerTime(everyTwoWeeks, new DateTime(2030, 6, 13, 15, 0, 0)));
            Assert.Equal(new DateTime(2030, 6, 17, 8, 0, 0), older.triggerTime(everyTwoWeeks, new DateTime(2030, 6, 13, 15, 0, 0)));
            // "Now" is Wednesday noon of the start week, after that week's Monday, so the run
            // waits for the Monday of the third week.
            Assert.Equal(new DateTime(2030, 6, 17, 8, 0, 0), older.triggerTime(everyTwoWeeks, new DateTime(2030, 6, 5, 12, 0, 0)));

            // Weeks count on across the year's end.
            everyTwoWeeks.Parameters[2] = "Friday";
            // A new Monday start with "3" in slot 10: the next cycle week begins three weeks
            // later, on the year's last Monday, and runs into the new year.
            everyTwoWeeks.Parameters[9] = new DateTime(2029, 12, 10).ToShortDateString();
            everyTwoWeeks.Parameters[10] = "3";
            // "Now" is Wednesday 06:00 in that week, so its Friday at 08:00, already in the new
            // year, is the next run.
            Assert.Equal(new DateTime(2030, 1, 4, 8, 0, 0), triggers.triggerTime(everyTwoWeeks, new DateTime(2030, 1, 2, 6, 0, 0)));
            Assert.Equal(new DateTime(2030, 1, 4, 8, 0, 0), older.triggerTime(everyTwoWeeks, new DateTime(2030, 1, 2, 6, 0, 0)));

            // The older library's check takes any one of several weekdays as today's.
            TaskConfig weekly = new TaskConfig { Triggers = new System.Collections.Generic.List<Trigger> { new Trigger { Type = "Time", Parameters = new ObservableCollection<string> { "Weekly", "08:00:00", "Monday,Tuesday,Wednesday,Thursday,Friday,Saturday,Sunday" } } } };
            Assert.True(older.checkIfTaskExecutable(weekly));
        }

        [Fact]
        public void FileModifiedWildcardFiresOnceForTheNewestFile()
        {
            // A GUID in the folder name keeps runs apart, and the finally block removes the folder
            // with its contents.
            string folder = Path.Combine(Path.GetTempPath(), "calvarex-trigger-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
                File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
                // The file listed first is the newest, the one after it older.
                FileInfo[] listed = new DirectoryInfo(folder).GetFiles("*.txt");
                // The newer file was written 10 s ago and the other 60 s ago. LastRun is set 2
                // minutes back, so both count as changed since the last run.
                DateTime newest = DateTime.Now.AddSeconds(-10);
                File.SetLastWriteTime(listed[0].FullName, newest);
                File.SetLastWriteTime(listed[1].FullName, newest.AddSeconds(-50));
                // Slot 0 holds a wildcard pattern over the folder, and slot 1 holds the start
                // date.
                Trigger modified = new Trigger { Type = "File modified", Parameters = new ObservableCollection<string> { Path.Combine(folder, "*.txt"), DateTime.Today.ToShortDateString() } };
                modified.LastRun = DateTime.Now.AddMinutes(-2).ToString();
                TriggerLibrary triggers = new TriggerLibrary();

                // The first call returns a real run time and writes the newest file's write time
                // into LastRun, which the next line compares in DateTime.ToString form.
                Assert.NotEqual(9999, triggers.triggerFile(modified, DateTime.Now.AddMinutes(-5)).Year);
                Assert.Equal(newest.ToString(), modified.LastRun);
                // No file is newer than the updated LastRun, so the second call returns year 9999:
                // the trigger fires once for the batch, not once for each file.
                Assert.Equal(9999, triggers.triggerFile(modified, DateTime.Now.AddMinutes(-5)).Year);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void HighFrequencyRunsAtTheStartOfItsHours()
        {
            // A high-frequency trigger on every day, with hours 2 to 24 in slots 3 and 4 and a
            // 30-minute step in slots 6 and 7. Its start date is yesterday, so it is already
            // running.
            Trigger every30Minutes = timeTrigger("High frequency", "00:00:00", "Monday,Tuesday,Wednesday,Thursday,Friday,Saturday,Sunday");
            every30Minutes.Parameters[3] = "2";
            every30Minutes.Parameters[4] = "24";
            every30Minutes.Parameters[6] = "30";
            every30Minutes.Parameters[7] = "minute";
            every30Minutes.Parameters[9] = DateTime.Today.AddDays(-1).ToShortDateString();

            // At 01:00 the window has not opened yet, so the next run is exactly 02:00.
            Assert.Equal(DateTime.Today.AddHours(2), new TriggerLibrary().triggerTime(every30Minutes, DateTime.Today.AddHours(1)));
        }

        [Fact]
        public void AnotherTaskDoneFiresOnceAfterTheTaskRan()
        {
            TriggerLibrary triggers = new TriggerLibrary();
            // The watched task must finish after this scheduler start for the trigger to fire.
            DateTime schedulerStart = DateTime.Now.AddMinutes(-1);
            // LastRun "-" is the never-run mark.
            TaskConfig watched = new TaskConfig { ID = 5, Status = "Active", LastRun = "-" };
            // Slot 0 holds the watched task's ID as text, which matches ID 5 in the list.
            Trigger done = new Trigger { Type = "Another task done", Parameters = new ObservableCollection<string> { "5", DateTime.Today.ToShortDateString() } };
            var tasks = new System.Collections.Generic.List<TaskConfig> { watched };

            // A task saved by AddTask has never run.
            Assert.Equal(9999, triggers.triggerTask(done, schedulerStart, tasks).Year);
            Assert.Equal(9999, new tasker.TriggerLibrary().triggerTask(done, schedulerStart, tasks).Year);
            // A LastRun of now comes after schedulerStart, so the task now counts as done.
            watched.LastRun = DateTime.Now.ToString();
            // The first call after the run fires, and the second returns year 9999, so one
            // finished run is reported only once.
            Assert.NotEqual(9999, triggers.triggerTask(done, schedulerStart, tasks).Year);
            Assert.Equal(9999, triggers.triggerTask(done, schedulerStart, tasks).Year);
        }

        [Fact]
        public void AttachmentEntriesAreDescribedByKind()
        {
            // An entry is a kind, a path and an optional placeholder, separated by '¢'; the
            // placeholder appears in braces before the colon.
            Assert.Equal("File: " + source, utils.getAttachmentDescription("File¢" + source));
            Assert.Equal("Image {logo}: " + source, utils.getAttachmentDescription("Image¢" + source + "¢{logo}"));
            // A database entry carries a connection and an SQL text, which the description joins
            // with " - ".
            Assert.Equal("Database data {sales}: shop - select * from sales", utils.getAttachmentDescription("Database data¢shop¢select * from sales¢{sales}"));
            // The empty entry in front of the first '§' describes as nothing.
            Assert.Equal("", utils.getAttachmentDescription(""));
        }
    }
}
