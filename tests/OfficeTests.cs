/*
 * Plays a person at the Office window for Word, Excel and PowerPoint, using the OfficeStandIn
 * classes. Requests go in through ProgramRun, ProgramRun.Document hands out the file the program
 * opened, and calling its Save, SaveAs or Close raises the before-save or before-close event that
 * the program listens to. A request opened with ListenEvent gets no reply at first. The next event
 * is written as its reply, with Response set to EVENT. After such a reply no request waits, so
 * tests send open again for the same CommandId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using OfficeStandIn;
using Xunit;

namespace Office.interop.console.Tests
{
    public class OfficeTests
    {
        /// <summary>
        /// Every open here asks for save events and KeepUntilClose, so the program keeps the
        /// command's data, read through Program.GetData, while the document stays open.
        /// </summary>
        private static void Open(ProgramRun run, string application, string commandId, string path)
        {
            run.Send("CommandId", commandId, "OfficeApp", application, "Command", "open", "SourcePath", path, "ListenEvent", "save", "KeepUntilClose", "True");
        }

        private static void AssertEvent(Dictionary<string, string> reply, string eventName, string path)
        {
            Assert.Equal(("EVENT", eventName, path), (reply["Response"], reply["Event"], reply["Path"]));
        }

        [Theory]
        [InlineData("Word")]
        [InlineData("Excel")]
        [InlineData("PowerPoint")]
        public void Open_WithListenEvent_AnswersEachSaveAndEndsAtClose(string application)
        {
            string path = ProgramRun.NewDocument();
            using ProgramRun run = new ProgramRun(application);
            Open(run, application, "1", path);
            Assert.True(run.HasNoReply());
            OfficeFile document = ProgramRun.Document("1");
            // NewDocument already returns a full temp path, so Path.GetFullPath in the OfficeFile
            // constructor leaves it unchanged.
            Assert.Equal(path, document.FullName);

            document.Save();
            AssertEvent(run.Reply(), "save", path);
            Open(run, application, "1", path);
            Assert.True(run.HasNoReply());
            // Sending open again for a command that already holds the document only waits again:
            // the application still holds one file.
            Assert.Single(((OfficeApplication)Program.GetData("1").officeApp).Files);

            document.Close();
            AssertEvent(run.Reply(), "close", path);
            Assert.Null(Program.GetData("1"));
        }

        [Theory]
        [InlineData("Word")]
        [InlineData("Excel")]
        [InlineData("PowerPoint")]
        public void Save_UnderAnotherPath_IsCancelledAndAnsweredAsPathChanged(string application)
        {
            string path = ProgramRun.NewDocument(), elsewhere = Path.ChangeExtension(path, ".copy");
            using ProgramRun run = new ProgramRun(application);
            Open(run, application, "1", path);
            OfficeFile document = ProgramRun.Document("1");
            // Word and Excel tell the before-save handler that this is a Save As, so the program
            // cancels it and nothing is written under the new name.
            document.SaveAs(elsewhere);
            if (application == "PowerPoint")
            {
                // Its before-save event tells no Save As apart: only the next save, under the new
                // name, is cancelled.
                AssertEvent(run.Reply(), "save", path);
                // Here the save went through, so the copy is deleted; the event still named the
                // old path, because SaveAs raises it before changing FullName.
                File.Delete(elsewhere);
                // The save reply used up the waiting request, so open is sent again; FullName is
                // now the copy's path, and the next Save is cancelled.
                Open(run, application, "1", path);
                document.Save();
            }
            Dictionary<string, string> reply = run.Reply();
            Assert.Equal(("EVENT", "error", "DOCUMENT_PATH_CHANGED_ERROR"), (reply["Response"], reply["Event"], reply["Error"]));
            Assert.False(File.Exists(elsewhere));
        }

        [Theory]
        [InlineData("Word")]
        [InlineData("Excel")]
        [InlineData("PowerPoint")]
        public void Close_WhileNoRequestWaits_IsAnsweredOnTheNextRequest(string application)
        {
            string path = ProgramRun.NewDocument();
            using ProgramRun run = new ProgramRun(application);
            Open(run, application, "1", path);
            OfficeFile document = ProgramRun.Document("1");
            document.Save();
            AssertEvent(run.Reply(), "save", path);
            // The save reply left no request waiting, so this close is held back.
            document.Close();
            Assert.True(run.HasNoReply());

            // The next request for command 1 is answered with the held close event instead of
            // opening the document again.
            Open(run, application, "1", path);
            AssertEvent(run.Reply(), "close", path);
            Assert.Null(Program.GetData("1"));
        }

        [Theory]
        [InlineData("Word")]
        [InlineData("Excel")]
        [InlineData("PowerPoint")]
        public void Open_WithTargetCommandId_SharesTheTargetsApplication(string application)
        {
            using ProgramRun run = new ProgramRun(application);
            run.Send("CommandId", "1", "OfficeApp", application, "Command", "open", "SourcePath", ProgramRun.NewDocument(), "KeepUntilClose", "True");
            Assert.Equal(new Dictionary<string, string> { ["Response"] = "OK", ["CommandId"] = "1" }, run.Reply());
            run.Send("CommandId", "2", "OfficeApp", application, "Command", "open", "SourcePath", ProgramRun.NewDocument(), "TargetCommandId", "1", "KeepUntilClose", "True");
            // The reply echoes TargetCommandId, and command 2's document goes into command 1's
            // application rather than a new one.
            Assert.Equal(new Dictionary<string, string> { ["Response"] = "OK", ["CommandId"] = "2", ["TargetCommandId"] = "1" }, run.Reply());

            object officeApp = Program.GetData("1").officeApp;
            Assert.Same(officeApp, Program.GetData("2").officeApp);
            Assert.Equal(2, ((OfficeApplication)officeApp).Files.Count);
        }

        [Theory]
        [InlineData("Word", "pdf")]
        [InlineData("Excel", "xps")]
        [InlineData("PowerPoint", "pdf")]
        public void Export_WritesTheFileAndAnswersOk(string application, string format)
        {
            string path = ProgramRun.NewDocument(), exported = Path.ChangeExtension(path, format);
            using ProgramRun run = new ProgramRun(application);
            run.Send("CommandId", "1", "OfficeApp", application, "Command", "export", "SourcePath", path, "ExportTo", format, "ExportToPath", exported);
            Assert.Equal(new Dictionary<string, string> { ["Response"] = "OK", ["CommandId"] = "1" }, run.Reply());
            // Export copies the source bytes, so equal files show that the export ran; without
            // KeepUntilClose, no data is kept for the command afterwards.
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(exported));
            Assert.Null(Program.GetData("1"));
        }

        [Theory]
        [InlineData("Word")]
        [InlineData("Excel")]
        [InlineData("PowerPoint")]
        public void Export_Failures_AreAnsweredWithTheError(string application)
        {
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".office");
            using ProgramRun run = new ProgramRun(application);
            run.Send("CommandId", "1", "OfficeApp", application, "Command", "export", "SourcePath", missing, "ExportTo", "pdf", "ExportToPath", missing + ".pdf");
            // The COMException message from a missing file holds its full path, and the Response
            // text carries that message.
            Assert.Contains(missing, run.Reply()["Response"]);
            Assert.False(File.Exists(missing + ".pdf"));
            run.Send("CommandId", "2", "OfficeApp", application, "Command", "print", "SourcePath", ProgramRun.NewDocument());
            Assert.Equal("Not supported " + application + " call", run.Reply()["Response"]);
        }

        [Fact]
        public void CtrlC_TellsTheWaitingCommandThatOfficeIsLost_AndTheProgramGoesOn()
        {
            using ProgramRun run = new ProgramRun("Word");
            Open(run, "Word", "1", ProgramRun.NewDocument());
            // Sends SIGINT to this test process through the kill command, so the test needs a
            // system that has kill; the program runs in the same process and gets the signal as
            // Ctrl+C.
            Process.Start("kill", "-INT " + Environment.ProcessId).WaitForExit();
            Dictionary<string, string> reply = run.Reply();
            Assert.Equal(("EVENT", "error", "MS Office communication lost!"), (reply["Response"], reply["Event"], reply["Error"]));

            // A later request still being answered shows that the interrupt did not end the
            // process.
            run.Send("CommandId", "2", "OfficeApp", "Console", "Command", "isOfficeAvailable", "Application", "Word");
            Assert.Equal("OK", run.Reply()["Response"]);
        }
    }
}
