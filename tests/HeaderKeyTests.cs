/*
 * Checks the match keys each Outlook header type gives for pairing items across the two sides: the
 * entry id always comes first, then trimmed type-specific keys, with blank parts dropped.
 */
using System;
using System.Collections.Generic;

using PELDEBEX.Client.Outlook.Sync;

using Xunit;

namespace Tests
{
    public class HeaderKeyTests
    {
        [Fact]
        public void ContactKeysAreTheNameTripleAndTheAddresses()
        {
            OutlookContactHeader header = new OutlookContactHeader()
            {
                Id = "E1", FirstName = " Ann ", MiddleName = "Lee", LastName = null,
                EmailAddresses = new List<string>() { " Ann@Example.COM ", null, "" }
            };

            // Name parts are trimmed and joined with "|", and a null last name keeps its empty
            // slot. Addresses are trimmed and lower-cased; null and empty ones give no key.
            Assert.Equal(new[] { "E1", "Ann||Lee", "ann@example.com" }, header.GetKeys());
            Assert.Equal(new[] { "E2" }, new OutlookContactHeader() { Id = "E2" }.GetKeys());
        }

        [Fact]
        public void CalendarKeysAreTheMessageIdAndSubjectWithStart()
        {
            DateTime start = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            OutlookCalendarHeader header = new OutlookCalendarHeader() { Id = "E1", MessageId = " G1 ", Subject = " Lunch ", StartDate = start };

            // The subject and the start time's ticks are joined with "|" into one key.
            Assert.Equal(new[] { "E1", "G1", "Lunch|" + start.Ticks }, header.GetKeys());
            // A blank Message-ID and a null subject add nothing, leaving only the entry id.
            Assert.Equal(new[] { "E2" }, new OutlookCalendarHeader() { Id = "E2", MessageId = "", Subject = null }.GetKeys());
        }

        [Fact]
        public void EmailKeysAreTheMessageId()
        {
            Assert.Equal(new[] { "E1", "<m1@example.com>" }, new OutlookEmailHeader() { Id = "E1", MessageId = " <m1@example.com> " }.GetKeys());
            Assert.Equal(new[] { "E2" }, new OutlookEmailHeader() { Id = "E2", MessageId = "" }.GetKeys());
        }
    }
}
