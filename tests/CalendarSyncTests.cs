/*
 * Exercises calendar sync between an Outlook calendar folder, reached through Redemption objects,
 * and the in-memory server store, checking what the server holds and what Outlook shows after each
 * step. Some tests run a full sync through ModuleHarness.SyncNow and then read the result back
 * through CalendarDB headers and the Storage module's RefreshedIds and RemovedIds. Others build
 * the harness with start: false and call CalendarUtility directly, round-tripping one appointment
 * to the server and back into a separate "Copies" folder. Shared singletons such as
 * CalendarSharing and the Storage module's ViewUserId are changed only inside try/finally, so the
 * next test starts from the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Calendar.Main;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.HostModules;
using PELDEBEX.Client.Outlook.Sync;
using PELDEBEX.Library.Chilkat;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.ServerCluster.Calendar;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Property;

using Redemption;

using Xunit;

using DayOfWeek = PELDEBEX.ServerCluster.Calendar.DayOfWeek;

namespace Tests
{
    public class CalendarSyncTests
    {
        #region Helpers

        /// <summary>
        /// Builds a local time in 2026 (Local(3, 2) is Monday 2 March), so the dates the tests use
        /// fall on fixed weekdays.
        /// </summary>
        private static DateTime Local(int month, int day, int hour = 0)
        {
            return new DateTime(2026, month, day, hour, 0, 0, DateTimeKind.Local);
        }

        /// <summary>
        /// Adds an appointment of the given length to the folder; pass save: false when the caller
        /// still has to set fields, such as a recurrence pattern, before the one Save.
        /// </summary>
        private static RDOAppointmentItem Appointment(RDOFolder folder, string subject, DateTime start, int minutes, bool save = true)
        {
            RDOAppointmentItem item = (RDOAppointmentItem)folder.Items.Add(rdoItemType.olAppointmentItem);
            item.Subject = subject;
            item.Start = start;
            item.End = start.AddMinutes(minutes);
            if (save)
                item.Save();
            return item;
        }

        /// <summary>
        /// The recipients arrive as address and response-status pairs, read two at a time, so an
        /// odd count fails at recipients[i + 1]; the item is saved once, after the meeting status
        /// and every recipient are set.
        /// </summary>
        private static RDOAppointmentItem Meeting(RDOFolder folder, string subject, params object[] recipients)
        {
            RDOAppointmentItem item = Appointment(folder, subject, Local(3, 6, 13), 60, false);
            item.MeetingStatus = rdoMeetingStatus.olMeeting;
            for (int i = 0; i < recipients.Length; i += 2)
                item.Recipients.Add(recipients[i]).MeetingResponseStatus = (int)recipients[i + 1];
            item.Save();
            return item;
        }

        private static RDOAppointmentItem Occurrence(RDOAppointmentItem series, DateTime day)
        {
            // Returns the occurrence on that day; the assertions rely on it giving null for a
            // deleted occurrence.
            return (RDOAppointmentItem)series.GetRecurrencePattern().GetOccurence(day);
        }

        private static RecurrenceException ExceptionOn(CalendarLong item, DateTime day)
        {
            // Matches on the calendar date of OriginalDate, and Single throws unless exactly one
            // exception has that date.
            return item.Recurrence.RecurrenceExceptions.Single(x => x.OriginalDate.Date == day);
        }

        private static CalendarDB Db
        {
            get { return ServerProvider.Server.CalendarDB; }
        }

        private static CalendarHeaderLong Header(string entryId)
        {
            // Single doubles as an assertion that exactly one server header is linked to the
            // Outlook entry.
            return Db.LoadAllCalendarItemHeaders().Single(x => x.OutlookEntryId == entryId);
        }

        private static string Html(string mht)
        {
            // Converts the stored MHT to an HTML file in the client temp path and returns its
            // text, so bodies can be compared as strings.
            return File.ReadAllText(MhtLib.ConvertMhtToHtml(mht, PELDEBEX.Client.Global.Global.TempPath));
        }

        private static CalendarStorageModule Gui
        {
            // The Storage module registered under this key is the one that records which ids the
            // GUI was told to refresh or remove.
            get { return (CalendarStorageModule)ModuleInfoCollection.InstanceOf()["Calendar.Main.Modules.Storage"].PrimaryModule; }
        }

        // Outlook to server and server to Outlook, through CalendarUtility as CalendarSync calls it.
        private static CalendarLong ToServer(RDOAppointmentItem item)
        {
            // Links the server item to the appointment's parent folder and its store by their
            // entry ids.
            return CalendarUtility.AddCalendarItemLong(item, ((RDOFolder)item.Parent).EntryID, item.Store.EntryID);
        }

        private static RDOAppointmentItem ToOutlook(RDOFolder folder, CalendarLong item)
        {
            // The next line takes the folder's last item as the new one, so the folder must not
            // gain other items in between.
            CalendarUtility.AddRDOAppointmentItem(folder, item, null);
            return folder.Items.Cast<RDOAppointmentItem>().Last();
        }

        #endregion

        [Fact]
        public void SyncNowKeepsAppointmentsAndServerItemsInStep()
        {
            // The harness runs with the calendar module, so SyncNow syncs its calendar folder.
            using (ModuleHarness h = new ModuleHarness(calendar: true))
            {
                // Makes appointments created in Outlook private on the server (checked through
                // IsPrivate below); the flag is a shared singleton, reset in finally.
                CalendarSharing.instanceOf().AppointmentsPrivateByDefault = true;
                try
                {
                    RDOAppointmentItem review = Appointment(h.Calendar, "Review", Local(3, 2, 10), 60);
                    RDOAppointmentItem standup = Appointment(h.Calendar, "Standup", Local(3, 2, 9), 15);
                    Occurrence(standup, Local(3, 9)).Save(); // weekly on Mondays, one changed and one deleted occurrence
                    Occurrence(standup, Local(3, 16)).Delete();
                    // Drop is deleted in Outlook in the second round, to check that the server
                    // header and the GUI entry go with it.
                    RDOAppointmentItem drop = Appointment(h.Calendar, "Drop", Local(3, 6, 8), 30);
                    CalendarLong budget = new CalendarLong() { Calendar = new Calendar() { Subject = "Budget", StartTime = Local(3, 3, 14).ToUniversalTime(), EndTime = Local(3, 3, 15).ToUniversalTime() } };
                    // Budget is created on the server with UTC times, so the first sync has to add
                    // it to Outlook at local 14:00.
                    Guid budgetId = CommonLib.InstanceOf().InsertCalendarItem(budget, null).Calendar.Id;
                    // Old is created on the server and deleted there in the second round.
                    Guid oldId = CommonLib.InstanceOf().InsertCalendarItem(new CalendarLong() { Calendar = new Calendar() { Subject = "Old" } }, null).Calendar.Id;
                    // linked to a folder that is not configured
                    CalendarHeaderLong elsewhere = new CalendarHeaderLong() { OutlookEntryId = "E-gone", OutlookStoreId = h.Store.EntryID, OutlookFolderId = "F-other", LastModified = DateTime.UtcNow };
                    // LastSync equal to LastModified makes the pair read as already in step, so
                    // the sync has nothing to do for it.
                    elsewhere.LastSync = elsewhere.LastModified;
                    CommonLib.InstanceOf().InsertCalendarItem(new CalendarLong() { Calendar = new Calendar() { Subject = "Elsewhere" } }, elsewhere);

                    // SyncNow returns its log lines; no line may name an exception.
                    Assert.DoesNotContain(h.SyncNow(), e => e.Contains("Exception"));

                    CalendarHeaderLong header = Header(review.EntryID);
                    // The header carries the folder, store and global appointment id of the
                    // Outlook item.
                    Assert.Equal(new[] { h.Calendar.EntryID, h.Store.EntryID, review.GlobalAppointmentID }, new[] { header.OutlookFolderId, header.OutlookStoreId, header.GlobalAppointmentId });
                    Calendar c = Db.Read(header.Id, true).Calendar;
                    Assert.Equal(new object[] { "Review", Local(3, 2, 10), true }, new object[] { c.Subject, c.StartTime.ToLocalTime(), c.IsPrivate });
                    Assert.Contains(header.Id, Gui.RefreshedIds);
                    CalendarLong series = Db.Read(Header(standup.EntryID).Id, true);
                    RDOAppointmentItem budgetItem = h.Calendar.Items.Cast<RDOAppointmentItem>().Single(x => x.Subject == "Budget");
                    // The Budget appointment shows the local start and is linked to the same
                    // server id the insert returned, not to a new one.
                    Assert.Equal(new object[] { Local(3, 3, 14), budgetId }, new object[] { budgetItem.Start, Header(budgetItem.EntryID).Id });

                    review.Subject = "Review 2";
                    review.Save();
                    // Deletes the occurrence that the first round had saved as changed.
                    Occurrence(standup, Local(3, 9)).Delete();
                    Guid dropId = Header(drop.EntryID).Id;
                    drop.Delete();
                    budget = Db.Read(budgetId, true);
                    budget.Calendar.Subject = "Budget 2";
                    CommonLib.InstanceOf().UpdateCalendarItem(budget, null);
                    Db.Delete(oldId);

                    Assert.DoesNotContain(h.SyncNow(), e => e.Contains("Exception"));

                    Assert.Equal("Review 2", Db.Read(header.Id, true).Calendar.Subject);
                    CalendarLong after = Db.Read(series.Calendar.Id, true);
                    // After the second sync the series, its recurrence and the 9 March exception
                    // item keep their server ids; only the exception turns Deleted.
                    Assert.Equal(new object[] { series.Calendar.Id, series.Recurrence.Id, ExceptionOn(series, Local(3, 9)).ExceptionItem.Calendar.Id, true },
                        new object[] { Header(standup.EntryID).Id, after.Recurrence.Id, ExceptionOn(after, Local(3, 9)).ExceptionItem.Calendar.Id, ExceptionOn(after, Local(3, 9)).Deleted });
                    Assert.Null(Db.GetCalendarItemHeader(dropId));
                    // Deleting in Outlook removes the server header and tells the GUI to drop the
                    // item.
                    Assert.Contains(dropId, Gui.RemovedIds);
                    // Old was removed from Outlook after its server delete, and Elsewhere, linked
                    // to another folder, never arrives here.
                    Assert.Equal(new[] { "Budget 2", "Review 2", "Standup" }, h.Calendar.Items.Cast<RDOAppointmentItem>().Select(x => x.Subject).OrderBy(x => x));
                    Assert.Null(Db.GetCalendarItemHeader(oldId));
                    // A header linked to a folder that is not configured is left alone, not marked
                    // deleted.
                    Assert.False(Header("E-gone").IsDeleted);

                    // A third sync with no changes reports zero for every count in both
                    // directions.
                    Assert.Contains(h.SyncNow(), e => e.EndsWith("0 added, 0 updated, 0 deleted in InfoFlo; 0 added, 0 updated, 0 deleted in Outlook; 0 failed."));
                }
                finally
                {
                    CalendarSharing.instanceOf().AppointmentsPrivateByDefault = false;
                }
            }
        }

        [Fact]
        public void ServerSeriesEndingOnALocalDateKeepsItsLastOccurrenceAheadOfUtc()
        {
            // Asia/Kolkata is UTC+5:30, so a local midnight falls on the previous UTC day.
            using (new TimeZoneScope("Asia/Kolkata"))
            {
                using (ModuleHarness h = new ModuleHarness(calendar: true))
                {
                    // weekly on Wednesdays, 3 to 31 March 2027; the server holds the end in UTC (30 March 18:30)
                    DateTime start = new DateTime(2027, 3, 3, 9, 0, 0, DateTimeKind.Local).ToUniversalTime();
                    // Local midnight of 31 March, 30 March 18:30 in UTC; 3 and 31 March 2027 are
                    // both Wednesdays, four weeks apart.
                    DateTime last = new DateTime(2027, 3, 31, 0, 0, 0, DateTimeKind.Local);
                    Recurrence weekly = new Recurrence() { RecurrenceFrequency = RecurrenceFrequency.Weekly, DayOfWeek = DayOfWeek.Wednesday, Periodicity = 1, Duration = 60, StartTime = start, EndTime = last.ToUniversalTime(), Range = RecurrenceRange.DateEnd };
                    CommonLib.InstanceOf().InsertCalendarItem(new CalendarLong() { Calendar = new Calendar() { Subject = "Weekly", StartTime = start, EndTime = start.AddHours(1) }, Recurrence = weekly }, null);

                    Assert.DoesNotContain(h.SyncNow(), e => e.Contains("Exception"));

                    RDOAppointmentItem item = h.Calendar.Items.Cast<RDOAppointmentItem>().Single(x => x.Subject == "Weekly");
                    // Outlook must end the series on the local date 31 March, not on the UTC date
                    // 30 March.
                    Assert.Equal(last, item.GetRecurrencePattern().EndTime.Date);
                    Assert.NotNull(Occurrence(item, last));
                }
            }
        }

        [Fact]
        public void CalendarViewOfAnotherUserIsNotTold()
        {
            using (ModuleHarness h = new ModuleHarness(calendar: true))
            {
                // A random user id makes the GUI show someone else's calendar; it is reset to null
                // in finally.
                Gui.ViewUserId = Guid.NewGuid();
                try
                {
                    RDOAppointmentItem mine = Appointment(h.Calendar, "Mine", Local(3, 2, 9), 30);
                    h.SyncNow();
                    // Syncing the login user's own item must not refresh a view of another user.
                    Assert.DoesNotContain(Header(mine.EntryID).Id, Gui.RefreshedIds);
                }
                finally
                {
                    Gui.ViewUserId = null;
                }
            }
        }

        [Fact]
        public void RecurrenceKindsAndRangesMapToTheServerAndBack()
        {
            // start: false leaves sync off, so only the direct CalendarUtility calls touch the
            // server.
            using (ModuleHarness h = new ModuleHarness(start: false))
            {
                // Round-tripped copies go into their own folder so they do not mix with the
                // originals in the calendar.
                RDOFolder copies = RDOMailbox.AddFolder(h.Store, "Copies");
                // pattern set-up; then frequency, interval, day mask, week of month, range, count and all-day as the server gets them
                var setups = new Action<RDORecurrencePattern>[]
                {
                    p => { p.RecurrenceType = rdoRecurrenceType.olRecursDaily; p.Interval = 2; p.DayOfWeekMask = 0; p.Occurrences = 5; },
                    p => { p.DayOfWeekMask = 2 | 8; },
                    p => { p.RecurrenceType = rdoRecurrenceType.olRecursMonthNth; p.DayOfWeekMask = 4; p.Instance = 2; p.Interval = 3; p.EndTime = Local(9, 30); },
                    p => { p.RecurrenceType = rdoRecurrenceType.olRecursMonthly; p.DayOfMonth = 15; p.Occurrences = 4; },
                    p => { p.RecurrenceType = rdoRecurrenceType.olRecursYearNth; p.DayOfWeekMask = 64; p.Instance = 5; p.MonthOfYear = 11; },
                };
                // Each row, in order: frequency, interval, day mask, week of month, range,
                // occurrence count and all-day, for the setup of the same index; the day masks map
                // as 2 | 8 to Monday | Wednesday, 4 to Tuesday and 64 to Saturday, instance 2 to
                // Second and 5 to Fifth, while a daily mask of 0 arrives as 127, the seven low
                // bits set.
                var expected = new[]
                {
                    new object[] { RecurrenceFrequency.Daily, 2, (DayOfWeek)127, WeekOfMonth.Last, RecurrenceRange.OccurrencesCount, 5, false },
                    new object[] { RecurrenceFrequency.Weekly, 1, DayOfWeek.Monday | DayOfWeek.Wednesday, WeekOfMonth.Last, RecurrenceRange.NoEndDate, 0, false },
                    new object[] { RecurrenceFrequency.Monthly, 3, DayOfWeek.Tuesday, WeekOfMonth.Second, RecurrenceRange.DateEnd, 0, false },
                    new object[] { RecurrenceFrequency.Monthly, 1, DayOfWeek.Monday, WeekOfMonth.Last, RecurrenceRange.OccurrencesCount, 4, true },
                    new object[] { RecurrenceFrequency.Yearly, 1, DayOfWeek.Saturday, WeekOfMonth.Fifth, RecurrenceRange.NoEndDate, 0, false },
                };
                for (int i = 0; i < setups.Length; i++)
                {
                    bool allDay = (bool)expected[i][6];
                    // All-day items start at midnight and last 2880 minutes, two days; the others
                    // start at 9:00 and last 45 minutes.
                    RDOAppointmentItem item = Appointment(h.Calendar, "Series", allDay ? Local(3, 2) : Local(3, 2, 9), allDay ? 2880 : 45, false);
                    item.AllDayEvent = allDay;
                    RDORecurrencePattern pattern = item.GetRecurrencePattern();
                    // Only the setup of this row is applied; the weekly row just sets a day mask
                    // and expects Weekly with interval 1 and no end date.
                    setups[i](pattern);
                    item.Save();

                    CalendarLong stored = ToServer(item);
                    Recurrence r = stored.Recurrence;
                    Assert.Equal(expected[i], new object[] { r.RecurrenceFrequency, r.Periodicity, r.DayOfWeek, r.WeekOfMonth, r.Range, r.OccurrenceCount, r.AllDay });
                    // Start and end stored in UTC must come back to the Outlook local times, and
                    // Duration carries the item's length in minutes.
                    Assert.Equal(new object[] { allDay, allDay ? 2880 : 45, item.Start, item.End },
                        new object[] { stored.Calendar.AllDay, r.Duration, stored.Calendar.StartTime.ToLocalTime(), stored.Calendar.EndTime.ToLocalTime() });

                    RDORecurrencePattern back = ToOutlook(copies, stored).GetRecurrencePattern();
                    Assert.Equal(new object[] { pattern.RecurrenceType, pattern.Interval, pattern.PatternEndKind, pattern.Occurrences, pattern.EndTime.Date, pattern.StartTime },
                        new object[] { back.RecurrenceType, back.Interval, back.PatternEndKind, back.Occurrences, back.EndTime.Date, back.StartTime });
                    // Daily rows skip the mask and instance check, since the server holds 127
                    // rather than the mask Outlook had.
                    if (pattern.RecurrenceType != rdoRecurrenceType.olRecursDaily)
                        Assert.Equal(new[] { pattern.DayOfWeekMask, pattern.Instance }, new[] { back.DayOfWeekMask, back.Instance });
                }
            }
        }

        [Fact]
        public void ExceptionsKeepTheirServerIdsWhenChangedOrDeleted()
        {
            using (ModuleHarness h = new ModuleHarness(start: false))
            {
                RDOAppointmentItem series = Appointment(h.Calendar, "Series", Local(3, 2, 9), 30, false);
                // The series is daily from 2 March at 9:00, so 3, 4, 5 and 6 March each have an
                // occurrence.
                series.GetRecurrencePattern().RecurrenceType = rdoRecurrenceType.olRecursDaily;
                series.Save();
                RDOAppointmentItem moved = Occurrence(series, Local(3, 3));
                moved.Subject = "Moved";
                moved.Start = Local(3, 3, 11);
                moved.End = Local(3, 3, 12);
                moved.HTMLBody = "<p>later</p>";
                moved.Save();
                Occurrence(series, Local(3, 4)).Delete();

                CalendarLong stored = ToServer(series);
                RecurrenceException changed = ExceptionOn(stored, Local(3, 3));
                Calendar c = changed.ExceptionItem.Calendar;
                // The moved occurrence becomes a live exception whose OriginalDate is the series
                // start of that day in UTC, and whose body is stored as MHT.
                Assert.Equal(new object[] { false, "Moved", Local(3, 3, 11), RecurrenceType.PELDEBEXRecurrenceException, Local(3, 3, 9).ToUniversalTime(), "<p>later</p>" },
                    new object[] { changed.Deleted, c.Subject, c.StartTime.ToLocalTime(), c.RecurrenceType, c.OriginalDate, Html(changed.ExceptionItem.TempLoc) });

                // the changed occurrence is deleted, another one changed, the series renamed
                Occurrence(series, Local(3, 3)).Delete();
                RDOAppointmentItem renamed = Occurrence(series, Local(3, 6));
                renamed.Subject = "Renamed";
                renamed.Save();
                series.Subject = "Series 2";
                series.Save();
                // The update gets the Outlook series, the current server item and its header, and
                // must reuse the ids these carry.
                CalendarLong updated = CalendarUtility.UpdateCalendarItemLong(series, Db.Read(stored.Calendar.Id, true), Db.GetCalendarItemHeader(stored.Calendar.Id));

                RecurrenceException deleted = ExceptionOn(updated, Local(3, 3));
                // The 3 March exception keeps its exception item id and is now of the deleted
                // type; the exceptions are those of 3, 4 and 6 March, three in all.
                Assert.Equal(new object[] { stored.Calendar.Id, "Series 2", stored.Recurrence.Id, true, changed.ExceptionItem.Calendar.Id, RecurrenceType.PELDEBEXRecurrenceExceptionDeleted, 3 },
                    new object[] { updated.Calendar.Id, updated.Calendar.Subject, updated.Recurrence.Id, deleted.Deleted, deleted.ExceptionItem.Calendar.Id, deleted.ExceptionItem.Calendar.RecurrenceType, updated.Recurrence.RecurrenceExceptions.Count });
                Assert.True(ExceptionOn(updated, Local(3, 4)).Deleted);

                RDOAppointmentItem copy = ToOutlook(RDOMailbox.AddFolder(h.Store, "Copies"), updated);
                // In the copy, deleted days have no occurrence, the renamed one keeps its subject
                // and an untouched day shows the series subject.
                Assert.Equal(new object[] { null, null, "Renamed", "Series 2" },
                    new object[] { Occurrence(copy, Local(3, 3)), Occurrence(copy, Local(3, 4)), Occurrence(copy, Local(3, 6)).Subject, Occurrence(copy, Local(3, 5)).Subject });
            }
        }

        [Fact]
        public void FieldsBusyStatusAndTheFirstLabelCategoryMapBothWays()
        {
            using (ModuleHarness h = new ModuleHarness(start: false))
            {
                Guid home = ServerProvider.Server.CalendarCategoryDB.Insert("Home");
                Guid work = ServerProvider.Server.CalendarCategoryDB.Insert("Work");
                // Runs after both labels are inserted.
                CalendarUtility.Init();
                RDOFolder copies = RDOMailbox.AddFolder(h.Store, "Copies");
                // Each case is busy status, server visual status, Outlook categories, expected
                // label id and the categories expected back.
                var cases = new[]
                {
                    Tuple.Create(rdoBusyStatus.olFree, VisualStatus.Free, "Other,work,Home", work, "Work"),
                    Tuple.Create(rdoBusyStatus.olTentative, VisualStatus.Tentative, "Home,Work", home, "Home"),
                    Tuple.Create(rdoBusyStatus.olBusy, VisualStatus.Busy, "Other", Guid.Empty, ""),
                    Tuple.Create(rdoBusyStatus.olOutOfOffice, VisualStatus.OutOfOffice, "", Guid.Empty, ""),
                };
                foreach (var c in cases)
                {
                    RDOAppointmentItem item = Appointment(h.Calendar, "Item " + c.Item1, Local(3, 2, 9), 30, false);
                    item.Location = "Room " + c.Item2;
                    // Only the first case is all-day, so both kinds of timing go through the
                    // mapping.
                    item.AllDayEvent = c.Item1 == rdoBusyStatus.olFree;
                    item.ReminderSet = true;
                    // Adding the status id gives each case its own reminder lead time.
                    item.ReminderMinutesBeforeStart = 10 + (int)c.Item2;
                    item.HTMLBody = "<p>" + c.Item1 + "</p>";
                    item.BusyStatus = c.Item1;
                    item.Categories = c.Item3;
                    item.Save();

                    CalendarLong stored = ToServer(item);
                    Calendar s = stored.Calendar;
                    Assert.Equal(new object[] { item.Subject, item.Location, item.Start, item.End, item.AllDayEvent, (int)c.Item2, c.Item4, item.ReminderMinutesBeforeStart, item.HTMLBody },
                        new object[] { s.Subject, s.Location, s.StartTime.ToLocalTime(), s.EndTime.ToLocalTime(), s.AllDay, s.VisualStatusId, s.VisualLabelId, stored.Reminders.Single().TimeBeforeStart, Html(stored.TempLoc) });
                    RDOAppointmentItem back = ToOutlook(copies, stored);
                    Assert.Equal(new object[] { item.Subject, item.Location, item.Start, item.End, item.AllDayEvent, c.Item1, c.Item5, true, item.ReminderMinutesBeforeStart, item.HTMLBody },
                        new object[] { back.Subject, back.Location, back.Start, back.End, back.AllDayEvent, back.BusyStatus, back.Categories, back.ReminderSet, back.ReminderMinutesBeforeStart, back.HTMLBody });
                }
            }
        }

        [Fact]
        public void RecipientsBecomeParticipantsAndComeBackOnlyForTheLoginUsersMeetings()
        {
            using (ModuleHarness h = new ModuleHarness(start: false))
            {
                // Only ann has a contact on the server, so only her address gets a contact
                // relation.
                Guid ann = ServerProvider.Server.ContactDB.Insert(null, new ContactLong() { Contact = new PELDEBEX.ServerCluster.Entity.Contact(), EmailAddresses = new[] { new EmailAddress() { Address = "ann@example.com" } } });
                // Statuses 3, 4, 0, 1 and 2 are expected as Accepted, Declined, NeedsAction,
                // Accepted and Tentative.
                RDOAppointmentItem meeting = Meeting(h.Calendar, "Plan", "ann@example.com", 3, "bob@example.com", 4, "cy@example.com", 0, "dee@example.com", 1, "eve@example.com", 2);
                RDOAppointmentItem invited = Meeting(h.Calendar, "Invited", "dan@example.com", 5);
                // Turned into a received meeting from another organizer before it is saved again.
                invited.MeetingStatus = rdoMeetingStatus.olMeetingReceived;
                invited.SenderEmailAddress = "/o=corp/cn=boss";
                invited.Organizer = "Boss";
                invited.Save();

                CalendarLong organized = ToServer(meeting);
                // For a meeting the login user organizes, the server organizer is the harness
                // user's address.
                Assert.Equal(new object[] { CalendarType.Meeting, ModuleHarness.UserAddress }, new object[] { organized.Calendar.CalendarType, organized.Calendar.Organizer });
                Assert.Equal(new[] { "ann@example.com:Accepted", "bob@example.com:Declined", "cy@example.com:NeedsAction", "dee@example.com:Accepted", "eve@example.com:Tentative" },
                    organized.Calendar.Participants.Select(p => p.Email + ":" + p.Status));
                // Relations come first for the login user, then for the contact matching a
                // recipient; addresses without a contact add none.
                Assert.Equal(new[] { "User:" + PELDEBEX.Client.Global.Global.LoginUserId, "Contact:" + ann }, organized.ItemRelations.Select(r => r.LeftType + ":" + r.LeftId));
                CalendarLong received = ToServer(invited);
                // The received meeting keeps the sender's organizer name, holds status 5 as
                // NeedsAction, has one relation and is stored as Accepted.
                Assert.Equal(new object[] { "Boss", "dan@example.com:NeedsAction", 1, MeetingStatus.Accepted },
                    new object[] { received.Calendar.Organizer, received.Calendar.Participants.Single().Email + ":" + received.Calendar.Participants.Single().Status, received.ItemRelations.Length, received.Calendar.MeetingStatus });

                RDOFolder copies = RDOMailbox.AddFolder(h.Store, "Copies");
                RDOAppointmentItem organizedBack = ToOutlook(copies, organized);
                // The organized meeting comes back as a meeting with all five recipients, in their
                // original order.
                Assert.Equal(new object[] { rdoMeetingStatus.olMeeting, "ann@example.com;bob@example.com;cy@example.com;dee@example.com;eve@example.com" },
                    new object[] { organizedBack.MeetingStatus, string.Join(";", organizedBack.Recipients.Cast<RDORecipient>().Select(r => r.Address)) });
                RDOAppointmentItem receivedBack = ToOutlook(copies, received);
                // The received meeting comes back as received, without recipients, with the named
                // response field read back as accepted.
                Assert.Equal(new object[] { rdoMeetingStatus.olMeetingReceived, 0, rdoResponseStatus.olResponseAccepted },
                    new object[] { receivedBack.MeetingStatus, receivedBack.Recipients.Count, receivedBack.get_Fields("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82180003") });
            }
        }
    }
}
