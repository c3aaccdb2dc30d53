extern alias sidebar;

using System;
using System.Drawing;
using System.Reflection;
using sidebar::App.Accounting;
using Xunit;

namespace Tests.Sidebar
{
    /// <summary>
    /// Jobs of src/App/Accounting whose path runs without a hidden string: the sidebar's logo and
    /// the voucher-number schedules as they are stored. The rest reads hidden keys, SQL or XML tags.
    /// </summary>
    public class AccountingTests
    {
        [Fact]
        public void LogoIsDrawnAtThePlaceAndHeightGivenAndLeavesTheGraphicsAsItWas()
        {
            using var bitmap = new Bitmap(400, 80);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                LogoPainter.DrawLogo(graphics, 10, 5, LogoPainter.DesignSize / 4, Color.Black, Color.Red);
                Assert.True(graphics.Transform.IsIdentity);
            }
            // A quarter scale from (10, 5): the stem spans x 38-45, y 7-47; the underline y 55-58, x 10-74.
            Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(42, 25).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(40, 56).ToArgb());
            Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(5, 2).ToArgb());
        }

        [Fact]
        public void ScheduleKeepsEveryFieldThroughItsStoredForm()
        {
            var schedule = new ScheduleStore.Schedule
            {
                Name = "INV/007", StartDate = new DateTime(2024, 4, 1), Source = "Sales",
                Comment = "INV/009", EndDate = new DateTime(2024, 5, 2), IsPublished = true
            };
            var item = new ScheduleStore.ScheduleItem { Title = "Sales", Subtitle = "Monthly", Code = "S", Enabled = true, Index = 3, Width = 5 };
            item.Dates.Add(new ScheduleStore.DatedText { Date = new DateTime(2024, 4, 1), Text = "INV/" });
            item.Notes.Add(new ScheduleStore.DatedText { Date = new DateTime(2024, 4, 1), Text = "/24" });
            var occurrence = new ScheduleStore.Occurrence { Date = new DateTime(2024, 4, 1), Text = "month", Sequence = 2 };
            occurrence.Steps.Add(new ScheduleStore.OccurrenceStep { Date = new DateTime(2024, 4, 30), Amount = 41 });
            item.Occurrences.Add(occurrence);
            schedule.Items.Add(item);

            string json = ScheduleStore.SerializeSchedule(schedule);
            ScheduleStore.Schedule read = ScheduleStore.DeserializeSchedule(json);

            Assert.Equal(json, ScheduleStore.SerializeSchedule(read));
            Assert.Equal(("INV/007", "Sales", "INV/009", true), (read.Name, read.Source, read.Comment, read.IsPublished));
            Assert.Equal((new DateTime(2024, 4, 1), new DateTime(2024, 5, 2)), (read.StartDate.Value, read.EndDate.Value));
            ScheduleStore.ScheduleItem readItem = Assert.Single(read.Items);
            Assert.Equal(("Sales", "Monthly", "S", true, 3, 5), (readItem.Title, readItem.Subtitle, readItem.Code, readItem.Enabled, readItem.Index, readItem.Width));
            Assert.Equal(("INV/", "/24"), (readItem.Dates[0].Text, readItem.Notes[0].Text));
            ScheduleStore.Occurrence readOccurrence = Assert.Single(readItem.Occurrences);
            Assert.Equal(("month", 2, new DateTime(2024, 4, 30), 41),
                (readOccurrence.Text, readOccurrence.Sequence, readOccurrence.Steps[0].Date, readOccurrence.Steps[0].Amount));
        }

        [Fact]
        public void VoucherNumberReturningToAnEarlierPeriodContinuesThatPeriodsCount()
        {
            // Each occurrence keeps one numbering from its start; February begins a new one.
            var item = new ScheduleStore.ScheduleItem();
            item.Occurrences.Add(new ScheduleStore.Occurrence { Date = new DateTime(2024, 1, 1), Text = "once" });
            item.Occurrences.Add(new ScheduleStore.Occurrence { Date = new DateTime(2024, 2, 1), Text = "once" });
            var formatter = new ScheduleStore.IdentifierFormatter(item, 1, "", null);

            Assert.Equal("1", formatter.Format(new DateTime(2024, 1, 10)));
            Assert.Equal("1", formatter.Format(new DateTime(2024, 2, 10)));
            Assert.Equal("2", formatter.Format(new DateTime(2024, 1, 20)));
        }

        [Fact]
        public void QuantityWithTheUnitWrittenRightAfterTheNumberKeepsItsUnit()
        {
            var args = new object[] { "5kg", null, null };
            typeof(ReportBuilder).GetMethod("ParseNumberWithUnit", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
            Assert.Equal((5d, "kg"), ((double)args[1], (string)args[2]));
        }
    }
}
