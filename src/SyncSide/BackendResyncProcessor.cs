/*
 * Registers the record translators used by synchronization into the shared translator dictionary
 * held by Common. The remaining properties pass through to the shared core connection, settings,
 * sync process info and client data access. Start performs the registration, and its Add calls
 * throw if a key is already present, so it can run only once against the same dictionary.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CORE.Support;
using CORE.Synchronizing;
using CysaFen.SyncSide.Translators;
using LWP.Business.DataRequest;
using LWP.Business.Entity;
using CORE.RequestAndResponses;

namespace CysaFen.SyncSide
{
    public class BackendResyncProcessor
    {
        #region Parameters
        CoreConnectionV8 Core => Common.Core;
        SynchronizerSettings SyncSettings => Common.SyncSettings;
        string KeyName => Common.ClientId;
        Dictionary<string, ITranslator> Translators => Common.Translators;
        public SynchronizeProcessInfo SyncInformation => Common.SyncProcessInfo;
        public IClientAccess DataAccess => Common.DataAccess;
        #endregion

        #region Constructors
        public BackendResyncProcessor()
        {
        }
        #endregion

        public virtual void Start()
        {
            SetupTranslators();
        }

        private void SetupTranslators()
        {
            // Each key is the name under which a translator is looked up later. Dictionary.Add
            // throws ArgumentException on a duplicate key.
            Translators.Add("StaticData", new StaticData());
            Translators.Add("Test", new Test());
            Translators.Add("Facility", new Facility());
            Translators.Add("Contact", new Contact());
            Translators.Add("Patient", new Patient());
            Translators.Add("TestOrder", new TestOrder());
            Translators.Add("Report", new Report());
        }

        private void TestOrders()
        {
        }
    }
}
