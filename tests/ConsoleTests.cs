/*
 * Drives the program's console-level requests end to end: each test starts the program through
 * ProgramRun with a list of installed Office applications, writes JSON requests to its input and
 * reads the JSON replies from its output. Disposing the run closes the connection and fails the
 * test if the program does not stop.
 */
using System.Collections.Generic;
using Xunit;

namespace Office.interop.console.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void Start_PrintsTheBannerAndEndsWhenTheAppClosesTheConnection()
        {
            // Disposing the run closes the connection and checks that the program ends.
            using ProgramRun run = new ProgramRun();
            // NextLine fails once ProgramRun.Timeout passes with no more output, so this loop
            // passes only if the banner is printed; any lines before it are skipped.
            while (run.NextLine() != "Connected Valrelin with Microsoft Office.") { }
        }

        [Fact]
        public void IsOfficeAvailable_AnswersOkOnlyForAnInstalledApplication()
        {
            using ProgramRun run = new ProgramRun("Word");
            run.Send("CommandId", "1", "OfficeApp", "Console", "Command", "isOfficeAvailable", "Application", "Word");
            Assert.Equal(new Dictionary<string, string> { ["CommandId"] = "1", ["Response"] = "OK" }, run.Reply());
            run.Send("CommandId", "2", "OfficeApp", "Console", "Command", "isOfficeAvailable", "Application", "Excel");
            // Only Word was listed as installed, so the request for Excel gets
            // OFFICE_NOT_AVAILABLE_ERROR.
            Assert.Equal(new Dictionary<string, string> { ["CommandId"] = "2", ["Response"] = "OFFICE_NOT_AVAILABLE_ERROR" }, run.Reply());
        }

        [Fact]
        public void Exit_EndsTheProgramWithoutReply()
        {
            using ProgramRun run = new ProgramRun();
            run.Send("CommandId", "1", "OfficeApp", "Console", "Command", "exit");
            Assert.True(run.HasEnded());
            // HasNoReply drains the lines printed so far and is false only if one of them starts
            // with a brace, that is, a JSON reply.
            Assert.True(run.HasNoReply());
        }

        [Theory]
        [InlineData("Console", "print", "Not supported Office console call")]
        [InlineData("Visio", "open", "Unknown application: Visio")]
        [InlineData("Excel", "open", "OFFICE_NOT_AVAILABLE_ERROR")]
        public void Request_TheRouterCannotServe_IsAnsweredWithTheError(string officeApp, string command, string error)
        {
            using ProgramRun run = new ProgramRun("Word");
            run.Send("CommandId", "1", "OfficeApp", officeApp, "Command", command);
            Assert.Equal(new Dictionary<string, string> { ["Response"] = error, ["CommandId"] = "1" }, run.Reply());
        }

        [Fact]
        public void TargetCommandId_OfACommandThatIsGone_IsAnsweredNoTargetAnymore()
        {
            using ProgramRun run = new ProgramRun("Word");
            // No command 1 was ever sent, so the target is missing; the open is still answered OK,
            // with an Info note.
            run.Send("CommandId", "2", "OfficeApp", "Word", "Command", "open", "TargetCommandId", "1", "SourcePath", ProgramRun.NewDocument());
            Assert.Equal(new Dictionary<string, string> { ["Response"] = "OK", ["CommandId"] = "2", ["Info"] = "No target anymore" }, run.Reply());
            Assert.Null(Program.GetData("2"));
        }
    }
}
