// Stand-in for the sync service that loads the plug-in. It does the host's part and no more: it
// creates the core stand-in, the settings, the plug-in's Logger, the LIMS stand-in and the
// plug-in's start class, calls Setup, runs one cycle of LIMS journals into core, feeds a file of
// portal changes to the plug-in, and prints what happened and what core and the LIMS then hold.
using CORE.Support;
using CORE.Synchronizing;
using CysaFen.SyncSide;
using Lims;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SyncHost
{
    public static class Program
    {
        const string AppId = "LAB1";

        /// <summary>
        /// Arguments: the LIMS data file and the file of portal changes.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: SyncHost <lims data file> <portal changes file>");
                return 2;
            }
            var core = new CoreConnectionV8("PORTAL");
            var lims = new LimsAccess(args[0]);
            var plugIn = new ClientDataSynchronizer(lims, "support@lab.example");
            plugIn.Setup(new ClientSynchronizerSetup
            {
                AppId = AppId,
                Settings = new SynchronizerSettings { JournalLocation = Path.Combine(AppContext.BaseDirectory, "Journals"), AllowedProcessorCount = 1 },
                CoreConnection = core,
                Logger = new Logger("SyncHost")
            });

            RunJournals(plugIn, core);
            RunPortalChanges(plugIn, core, args[1]);

            Console.WriteLine("== What core holds");
            foreach (var repo in new[] { "Facility", "Contact", "Patient", "Test", "TestOrder", "Reporting", "OrderResult", "SupplyOrder" })
                foreach (var record in core.Query(repo).Data)
                    Console.WriteLine($"{repo}: {((JObject)record).ToString(Formatting.None)}");
            Console.WriteLine("== What the LIMS holds");
            foreach (DataTable table in lims.Data.Tables)
                foreach (DataRow row in table.Rows)
                    Console.WriteLine($"{table.TableName}: " + string.Join(", ", table.Columns.Cast<DataColumn>().Select(c => $"{c.ColumnName}={row[c]}")));
            return 0;
        }

        /// <summary>
        /// One cycle: each journal of the change scan becomes a core record. The plug-in gets the
        /// record core holds for the journal's LIMS key, or an empty one.
        /// </summary>
        static void RunJournals(DataSynchronizer plugIn, CoreConnectionV8 core)
        {
            var journals = plugIn.GetNextJournals();
            Console.WriteLine($"== {journals.Count} journals");
            foreach (var journal in journals)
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
                Console.WriteLine($"{journal.RepoName} {journal.ItemKey} ({journal.ItemLocation}) -> {key}");
            }
        }

        /// <summary>
        /// Each change is made in core as the portal would make it, then handed to the plug-in; a
        /// key the LIMS returns for a new record is kept on the core record. A change names the
        /// record's core key and the fields that changed; "{Repo:clientKey}" in it stands for the
        /// core key of the record with that LIMS key.
        /// </summary>
        static void RunPortalChanges(DataSynchronizer plugIn, CoreConnectionV8 core, string changesFile)
        {
            Console.WriteLine("== Portal changes");
            foreach (JObject change in JArray.Parse(File.ReadAllText(changesFile)))
            {
                var repoName = (string)change["repo"];
                var coreRepo = plugIn.Translators[repoName].RepoName;
                var text = Regex.Replace(change["item"].ToString(), @"\{(\w+):([^}]+)\}", m => (string)core.GetByClientKey(m.Groups[1].Value, AppId, m.Groups[2].Value)?["key"]);
                var fields = JObject.Parse(text);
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
        }
    }
}
