/*
 * Checks that Logger writes each kind of entry to its own file under LogPath, named by kind and
 * logger name, as a bracketed stamp, " = " and the text, one entry per line ended by "\n". A dated
 * file name is the default, and passing false keeps the plain name.
 */
using CysaFen.SyncSide;
using System;
using System.IO;
using Xunit;

public class LoggerTests
{
    // The code writes to "<LogPath>\<type>_<file name>"; on Linux the backslash is part of the name.
    static string FileOf(Logger logger, string type, string fileName) => $@"{logger.LogPath}\{type}_{fileName}";

    [Fact]
    public void EachTypeGoesStampedToItsOwnDatedFile()
    {
        // The expected name formats the date with spaces around each dash, so it only matches if
        // the logger uses the same format.
        var name = $"LoggerTest.{DateTime.Now.ToString("yyyy - MM - dd")}.log";
        var logger = new Logger("LoggerTest");
        Exception ex;
        // The exception is thrown and caught so that it carries a stack trace, which the error
        // file is then checked to contain.
        try { throw new InvalidOperationException("bad"); } catch (Exception e) { ex = e; }
        try
        {
            logger.LogError("boom");
            logger.LogError(ex);
            logger.LogEvent("event");
            logger.LogMessage("note");

            var errors = File.ReadAllText(FileOf(logger, "Error", name));
            // The errors appear in call order, and an exception is written starting with its type
            // name and message.
            Assert.Matches(@"^\[\d\d\w{3}\d\d \d{4}\] = boom\n\[\d\d\w{3}\d\d \d{4}\] = System.InvalidOperationException: bad\n", errors);
            Assert.Contains(nameof(EachTypeGoesStampedToItsOwnDatedFile), errors);
            // The trailing "$" proves the event file holds only its own entry, with no error or
            // info lines mixed in.
            Assert.Matches(@"^\[\d\d\w{3}\d\d \d{4}\] = event\n$", File.ReadAllText(FileOf(logger, "Event", name)));
            Assert.Matches(@"^\[\d\d\w{3}\d\d \d{4}\] = note\n$", File.ReadAllText(FileOf(logger, "Info", name)));
        }
        finally
        {
            foreach (var type in new[] { "Error", "Event", "Info" }) File.Delete(FileOf(logger, type, name));
        }
    }

    [Fact]
    public void WithoutDateTheFileKeepsThePlainNameAndLaterLoggersAppend()
    {
        var first = new Logger("LoggerPlain", false);
        var path = FileOf(first, "Info", "LoggerPlain.log");
        try
        {
            first.LogMessage("one");
            // A second logger with the same name appends to the file instead of replacing it,
            // which gives two lines.
            new Logger("LoggerPlain", false).LogMessage("two");
            var lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("] = one", lines[0]);
            Assert.EndsWith("] = two", lines[1]);
        }
        finally { File.Delete(path); }
    }
}
