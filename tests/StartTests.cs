/*
 * Builds the plug-in without Setup, leaves behind the files an interrupted run would, then checks
 * what Setup registers and which files it clears or renames.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void SetupRegistersTheTranslatorsAndClearsWhatAnInterruptedRunLeft()
    {
        var lab = new Lab(setup: false);
        File.WriteAllText(Lab.AppFile("_Facility.Synchronization.Pending"), "{}");
        File.WriteAllText(Lab.AppFile("RESYNCFACILITY.ACTIVE"), "{\"FacilityKey\":\"F\"}");
        File.WriteAllText(Lab.AppFile("ResetErrorJournals.Completed"), "");

        lab.Setup();

        // Ten translators are registered under lower-case repository names.
        Assert.Equal(10, lab.PlugIn.Translators.Count);
        Assert.True(lab.PlugIn.Translators.ContainsKey("collectionfacility"));
        Assert.Empty(Directory.GetFiles(Lab.AppFile(""), "*.Pending"));
        Assert.False(File.Exists(Lab.AppFile("RESYNCFACILITY.ACTIVE")));
        // The active command file is turned back into a pending command with its content
        // unchanged.
        Assert.Equal("{\"FacilityKey\":\"F\"}", File.ReadAllText(Lab.AppFile("RESYNCFACILITY.COMMAND")));
        Assert.False(File.Exists(Lab.AppFile("ResetErrorJournals.Completed")));
        File.Delete(Lab.AppFile("RESYNCFACILITY.COMMAND"));
    }
}
