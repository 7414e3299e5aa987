/*
 * Checks three rules of the core: how the leading word of a parameter string picks an action, how
 * a server document record is read into DocumentInfo, and how Log turns an exception chain into
 * text.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BriraVan.Tests
{
    public class RuleTests
    {
        [Fact]
        public void GetActionTakesTheLeadingWordInAnyCase()
        {
            // Leading blanks are skipped, case is ignored and the colon ends the word, so
            // DALVITIX: selects document editing.
            Assert.Equal(Program.Actions.EditDocument, Program.GetAction("  DALVITIX: baseUrl=x"));
            Assert.Equal(Program.Actions.Postinstall, Program.GetAction("postinstall"));
            Assert.Equal(Program.Actions.OpenSettings, Program.GetAction("OpenSettings"));
            // Only the first word counts, so a known word later in the string gives Undefined, and
            // so does a string of blanks alone.
            Assert.Equal(Program.Actions.Undefined, Program.GetAction("x dalvitix: baseUrl=x"));
            Assert.Equal(Program.Actions.Undefined, Program.GetAction(" \t"));
        }

        [Fact]
        public void DocumentInfo()
        {
            TestPlatform p = TestProgram.Platform;
            var i = new DalvitixApi.DocumentInfo(p, JObject.Parse("{doc_id: '7', parent_id: '3', title: 'a.docx', metadata: {checked_out_to: ' 0 '}, date_last_modified: {date: '20240131142500', timezone: 'Europe/Berlin'}}"));
            // The stamp is read in its named zone, which is one hour ahead of UTC in that month,
            // so the UTC time is an hour earlier; a checker id of a blank-padded 0 counts as no
            // one.
            Assert.Equal(new DateTime(2024, 1, 31, 13, 25, 0, DateTimeKind.Utc), i.LastWriteTimeUtc);
            Assert.Null(i.CheckedOutByUserId);
            Assert.Equal("a.docx", i.Name);

            // An unparsable date gives the default DateTime instead of an exception, and the id is
            // still read.
            var b = new DalvitixApi.DocumentInfo(p, JObject.Parse("{doc_id: '7', metadata: {checked_out_to: 'bob'}, date_last_modified: {date: 'yesterday', timezone: 'Europe/Berlin'}}"));
            Assert.Equal(default(DateTime), b.LastWriteTimeUtc);
            Assert.Equal("bob", b.CheckedOutByUserId);
            Assert.Equal("7", b.Id);
        }

        [Fact]
        public void ExceptionDetailsAddOnlyTheFirstStackTrace()
        {
            Exception inner = null, outer = null;
            try
            {
                try { throw new Exception("Inner"); }
                catch (Exception e) { inner = e; throw new Exception("Outer", e); }
            }
            catch (Exception e) { outer = e; }
            // Only the thrown outer exception has a stack trace, so the trace follows the outer
            // message; in the next case the outer was never thrown, so the first trace found is
            // the inner one, placed after its message.
            Assert.Equal("Outer\r\n" + outer.StackTrace + "\r\n=>\r\nInner", Log.GetExceptionDetails(outer));
            Assert.Equal("Outer\r\n=>\r\nInner\r\n" + inner.StackTrace, Log.GetExceptionDetails(new Exception("Outer", inner)));
            Assert.Equal("", Log.GetExceptionDetails(null));
        }
    }
}
