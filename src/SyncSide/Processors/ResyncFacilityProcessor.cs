/*
 * Runs a one-off resync of one facility's test orders from the lab into core, driven by a JSON
 * command file. LoadfromFile deserializes the settings, checks the facility through VerifyStart,
 * renames the command file to .ACTIVE and sets the log path, so it must run before StartAsync
 * writes any log line. StartAsync registers the translators and calls Start, which pulls the
 * records and then calls CompleteTask to rename the log and delete the command file. StillRunning
 * turns false only once CompleteTask has run.
 */
using CORE.Synchronizing;
using LWP.Business;
using LWP.Business.Entity;
using CysaFen.SyncSide.Translators;
using System;
using System.Collections.Generic;
using System.IO;

namespace CysaFen.SyncSide.Processors {
	internal class ResyncFacilityProcessor : IProcessor {

		private bool IsDone { get; set; } = false;

		private ResyncFacilityProcessor() {
		}

		private ResyncFacilityProcessor(ResyncFacilitySettings info) {
			Settings = info;
		}

		/// <summary>
		/// Because Load calls VerifyStart, an empty key, a missing facility or an inactive facility
		/// throws before the caller gets an instance.
		/// </summary>
		public static ResyncFacilityProcessor Load(ResyncFacilitySettings info) {
			ResyncFacilityProcessor s = new ResyncFacilityProcessor(info);
			s.VerifyStart();
			return s;
		}

		/// <summary>
		/// The command is taken: its file becomes *.ACTIVE while the run goes on, and the run logs
		/// to a file of the same name in the Logs folder.
		/// </summary>
		public static ResyncFacilityProcessor LoadfromFile(string filePath) {
			var info = JSON.LoadFromFile<ResyncFacilitySettings>(filePath);
			var s = Load(info);
			// For a command file orders.json, the command becomes orders.ACTIVE beside it and the
			// log becomes Logs\orders.log under Common.AppPath; CompleteTask later turns that log
			// into orders.Completed.
			s.CommandFilePath = Path.ChangeExtension(filePath, ".ACTIVE");
			File.Move(filePath, s.CommandFilePath);
			Directory.CreateDirectory(s.LogDirectory);
			s.LogFilePath = Path.Combine(s.LogDirectory, Path.GetFileNameWithoutExtension(filePath) + ".log");
			return s;
		}

		private void WriteToLog(string message) {
			var stamp = DateTime.Now;
			var line = $"{stamp} - {message}";
			File.AppendAllLines(this.LogFilePath, new List<string>() { line });
		}

		private string LogDirectory => Path.Combine(Common.AppPath, "Logs");

		public void Stop() {
		}

		public async System.Threading.Tasks.Task StartAsync() {
			SetupTranslators();
			WriteToLog($"Started: {DateTime.Now}");

			var f = GetFacility();
			// The facility is fetched again here, so one that is gone from core since loading ends
			// the run with a log entry rather than an exception.
			if (f == null) {
				WriteToLog($"Faciltiy {Settings.FacilityKey} was NOT found in the Core.  No Sync will performed.");
				CompleteTask();
				return;
			}
			Start();
		}

		private void SetupTranslators() {
			if (this.Translators == null)
				this.Translators = new Dictionary<string, ITranslator>();
			this.Translators.Add("StaticData", new StaticData());
			this.Translators.Add("Test", new Test());
			this.Translators.Add("Facility", new Facility());
			this.Translators.Add("Contact", new Contact());
			this.Translators.Add("Patient", new Patient());
			this.Translators.Add("TestOrder", new TestOrder());
			this.Translators.Add("Report", new Report());
		}

		private void CompleteTask() {
			this.IsDone = true;
			WriteToLog($"Task Completed: {DateTime.Now}");
			// If the completed name exists, a counter is appended, so the second completed log gets
			// "(1)", the third "(2)".
			var path = Path.ChangeExtension(LogFilePath, ".Completed");
			int i = 1;
			while(File.Exists(path)) {
				path = Path.ChangeExtension(LogFilePath, $".Completed({i})");
				i++;
			}
			File.Move(this.LogFilePath, path);
			// The command file is deleted only after the log has been moved, so a failure between
			// the two leaves the .ACTIVE file in place.
			File.Delete(CommandFilePath);

			if(Settings.TellSlackWhenComplete) {
			}
		}

		private ResyncFacilitySettings Settings { get; set; }
		private DateTime LastReported { get; set; }


		public bool StillRunning => !this.IsDone;
		private Dictionary<string, ITranslator> Translators { get; set; }
		private string CommandFilePath { get; set; }
		private string LogFilePath { get; set; }
		public FacilityInfo Facility { get; set; }

		private FacilityInfo GetFacility() {
			Facility = Common.Core.Get<FacilityInfo>("Facility", Settings.FacilityKey);
			return Facility;
		}


		public void Start() {
			VerifyStart();

			TestOrder to = new TestOrder();
			// The facility's orders go from the lab into core, each stored as SynchronizeAllData
			// stores a record; the progress is kept in memory only.
			var details = new FirstTimeSyncInfo(null) { OverwriteExisting = Settings.OverwriteExisiting, PageNumber = Settings.PageNumber };
			to.GetRecordsForFacility(Facility.GetKey(Common.ClientId), (uniqueKey, item) => Common.StoreRecord(to, uniqueKey, item), details);
			CompleteTask();
		}

		public void VerifyStart() {
			// Each failure has its own exception type: MissingFieldException for an empty key,
			// MissingMemberException for an unknown facility, and NotImplementedException when
			// InternalStatus is not Active.
			if(string.IsNullOrEmpty(Settings.FacilityKey))
				throw new MissingFieldException("The Facility Key is Empty!");

			// GetFacility also assigns the Facility property, which Start then reads to get the
			// facility key.
			GetFacility();
			if(this.Facility == null)
				throw new MissingMemberException($"The {Settings.RepoName} with the Key {Settings.FacilityKey} was not found!");
			if(Facility.InternalStatus != PortalStatus.Active)
				throw new NotImplementedException("This Facility is not an active facility in the system.");
		}
	}
}
