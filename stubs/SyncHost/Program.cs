// Stand-in for the sync service that loads the plug-in. It does the host's part and no more: it
// creates the core stand-in, the settings, the plug-in's Logger, the LIMS stand-in and the
// plug-in's start class, calls Setup, runs a cycle of LIMS journals into core, feeds a file of
// portal changes to the plug-in, runs further cycles, drops the command files it was given once the
// first-time load is complete, goes on until the plug-in is idle, and prints what happened and what
// core and the LIMS then hold.
using CORE.Support;
using CORE.Synchronizing;
using CysaFen.SyncSide;
using Lims;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace SyncHost
{
    public static class Program
    {
        const string AppId = "LAB1";

        /// <summary>
        /// Arguments: the LIMS data file, the file of portal changes and any command files.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: SyncHost <lims data file> <portal changes file> [command file ...]");
                return 2;
            }
            // Each run is a new installation, as the core stand-in starts empty: the stamp and the
            // markers of an earlier run go; "_NO SYNC.bin", command files and journals stay.
            var plugInFolder = Path.GetDirectoryName(typeof(DataSynchronizer).Assembly.Location);
            foreach (var pattern in new[] { "HOTSTAMP.*.bin", "*.Complete", "*.Completed", "*.Pending" })
                foreach (var file in Directory.GetFiles(plugInFolder, pattern))
                    File.Delete(file);
            var core = new CoreConnectionV8("PORTAL");
            var lims = new LimsAccess(args[0]);
            var plugIn = new ClientDataSynchronizer(lims, "support@lab.example");
            var settings = new SynchronizerSettings { JournalLocation = Path.Combine(AppContext.BaseDirectory, "Journals"), AllowedProcessorCount = 1 };
            plugIn.Setup(new ClientSynchronizerSetup { AppId = AppId, Settings = settings, CoreConnection = core, Logger = new Logger("SyncHost") });
            var journalFolder = Path.Combine(settings.JournalLocation, core.ServiceCode);

            RunCycle(plugIn, core, journalFolder);
            RunPortalChanges(plugIn, core, args[1]);
            // Further cycles. After the first one that ends with the first-time load complete, the
            // command files are dropped beside the plug-in, as an operator would on a running
            // service; the cycles go on until no command is left and a cycle found no journal.
            var dropped = false;
            for (var cycle = 0; cycle < 20; cycle++)
            {
                Thread.Sleep(1000);
                var found = RunCycle(plugIn, core, journalFolder);
                if (dropped && found == 0 && Directory.GetFiles(plugInFolder, "*.COMMAND").Length + Directory.GetFiles(plugInFolder, "*.ACTIVE").Length == 0)
                    break;
                if (!dropped && File.Exists(Path.Combine(plugInFolder, "AllFirstTime.Synchronization.Complete")))
                {
                    foreach (var commandFile in args.Skip(2))
                        File.WriteAllText(Path.Combine(plugInFolder, Path.GetFileName(commandFile)), Resolve(core, File.ReadAllText(commandFile)));
                    dropped = true;
                }
            }

            Console.WriteLine("== What core holds");
            foreach (var repo in new[] { "Facility", "Contact", "Patient", "Test", "TestOrder", "Reporting", "OrderResult", "SupplyOrder" })
                foreach (var record in core.Query(repo).Data)
                    Console.WriteLine($"{repo}: {((JObject)record).ToString(Formatting.None)}");
            Console.WriteLine("== What the LIMS holds");
            foreach (DataTable table in lims.Data.Tables)
                foreach (DataRow row in table.Rows)
                    Console.WriteLine($"{table.TableName}: " + string.Join(", ", table.Columns.Cast<DataColumn>().Select(c => $"{c.ColumnName}={row[c]}")));
            Console.WriteLine("== Errors core was told of");
            lock (core.ReportedErrors)
                foreach (var error in core.ReportedErrors)
                    Console.WriteLine($"{error.Key}: {error.Value}");
            Console.WriteLine("== Errors the LIMS was told of");
            lock (lims.Informed)
                foreach (var info in lims.Informed)
                    Console.WriteLine($"{info.Subject}: {info.Message}");
            return 0;
        }

        /// <summary>
        /// One cycle as the service runs it: the journals of the change scan are saved as files,
        /// and each journal file, oldest first, becomes a core record. The plug-in gets the record
        /// core holds for the journal's LIMS key, or an empty one. A journal that fails becomes
        /// *.ERROR with its error in *.ERRORINFO. Gives the number of journal files worked through.
        /// </summary>
        static int RunCycle(DataSynchronizer plugIn, CoreConnectionV8 core, string journalFolder)
        {
            var online = plugIn.IsOnline;
            if (!online.IsGood)
            {
                Console.WriteLine("== Offline: " + online.Message);
                return 0;
            }
            try
            {
                var journals = plugIn.GetNextJournals();
                Console.WriteLine($"== {journals.Count} journals");
                journals.ForEach(plugIn.SaveJournal);
            }
            catch (Exception ex)
            {
                Console.WriteLine("== GetNextJournals failed: " + ex.Message);
                return 0;
            }
            var files = Directory.Exists(journalFolder) ? new DirectoryInfo(journalFolder).GetFiles("*.Journal").OrderBy(f => f.LastWriteTimeUtc).ToList() : new List<FileInfo>();
            foreach (var file in files)
            {
                var journal = LWP.Business.JSON.LoadFromFile<JournalRecord>(file.FullName);
                try
                {
                    plugIn.ProcessingJournal(journal.JournalRecordKey);
                    var translator = plugIn.Translators[journal.RepoName];
                    var item = plugIn.UpdateCoreJournalItem(journal, core.GetByClientKey(translator.RepoName, AppId, journal.ItemKey) ?? new JObject());
                    var key = "(nothing to store)";
                    if (item != null)
                    {
                        var stored = core.Upsert(translator.RepoName, item);
                        key = (string)stored["key"];
                        plugIn.AfterUpdateToCoreItemJournal(journal.RepoName, key, stored);
                    }
                    plugIn.ArchieveJournal(journal.JournalRecordKey);
                    file.Delete();
                    Console.WriteLine($"{journal.RepoName} {journal.ItemKey} ({journal.ItemLocation}) -> {key}");
                }
                catch (Exception ex)
                {
                    File.WriteAllText(Path.ChangeExtension(file.FullName, "ERRORINFO"), ex.ToString());
                    file.MoveTo(Path.ChangeExtension(file.FullName, "ERROR"), true);
                    plugIn.InformPersonal(plugIn.SyncInformation);
                    Console.WriteLine($"{journal.RepoName} {journal.ItemKey} ({journal.ItemLocation}) -> ERROR {ex.Message}");
                }
            }
            plugIn.CleanUpArchives();
            return files.Count;
        }

        /// <summary>
        /// "{Repo:clientKey}" in the text stands for the core key of the record with that LIMS key.
        /// </summary>
        static string Resolve(CoreConnectionV8 core, string text)
        {
            return Regex.Replace(text, @"\{(\w+):([^}]+)\}", m => (string)core.GetByClientKey(m.Groups[1].Value, AppId, m.Groups[2].Value)?["key"]);
        }

        /// <summary>
        /// Each change is made in core as the portal would make it, then handed to the plug-in; a
        /// key the LIMS returns for a new record is kept on the core record. A change names the
        /// record's core key and the fields that changed, with "{Repo:clientKey}" placeholders. A
        /// change that throws is printed with its error.
        /// </summary>
        static void RunPortalChanges(DataSynchronizer plugIn, CoreConnectionV8 core, string changesFile)
        {
            Console.WriteLine("== Portal changes");
            foreach (JObject change in JArray.Parse(File.ReadAllText(changesFile)))
            {
                try
                {
                    var repoName = (string)change["repo"];
                    var coreRepo = plugIn.Translators[repoName].RepoName;
                    var fields = JObject.Parse(Resolve(core, change["item"].ToString()));
                    var item = core.Get(coreRepo, (string)fields["key"]) ?? new JObject();
                    var clientKey = (string)item["keysAsDictionary"]?[AppId];
                    item.Merge(fields);
                    switch ((string)change["action"])
                    {
                        case "Add":
                            item = core.Upsert(coreRepo, item);
                            var added = plugIn.AddNewItem(repoName, item.ToString());
                            Console.WriteLine($"Add {repoName} {item["key"]}: Compete={added.Compete} UniqueId={added.UniqueId} {added.ErrorMessage}");
                            if (added.Compete && !string.IsNullOrEmpty(added.UniqueId))
                            {
                                item = core.Get(coreRepo, (string)item["key"]);
                                item["keysAsDictionary"] ??= new JObject();
                                item["keysAsDictionary"][AppId] = added.UniqueId;
                                core.Upsert(coreRepo, item);
                            }
                            break;
                        case "Update":
                            item = core.Upsert(coreRepo, item);
                            var updated = plugIn.UpdateItem(repoName, clientKey, item.ToString());
                            Console.WriteLine($"Update {repoName} {item["key"]} ({clientKey}): Compete={updated.Compete} UniqueId={updated.UniqueId} {updated.ErrorMessage}");
                            break;
                        case "Delete":
                            core.Delete(coreRepo, (string)item["key"]);
                            var deleted = plugIn.DeleteItem(repoName, clientKey);
                            Console.WriteLine($"Delete {repoName} {item["key"]} ({clientKey}): IsGood={deleted.IsGood}");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{change["action"]} {change["repo"]}: ERROR {ex.Message}");
                }
            }
        }
    }
}
