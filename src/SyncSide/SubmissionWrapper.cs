/*
 * Builds a field-name mapping for a test order's form model and writes it as JSON to
 * Mapping\{ModelKey}.json. The constructor loads every data request once, and lookup fields
 * resolve their repo name from that list. CreateMapping resets Mapping and Submission and adds
 * three fixed audit fields. Ordinary fields then map to their label with spaces turned into
 * underscores. Lookup fields map to themselves, add a label entry, and add one entry per lookup
 * field prefixed with the data request's repo name.
 */
using CORE.Support;
using LWP.Business;
using LWP.Business.DataRequest;
using LWP.Business.Entity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaFen.SyncSide
{
    class SubmissionWrapper
    {
        CoreConnectionV8 Core { get; }
        public Dictionary<string, string> Mapping = new Dictionary<string, string>();
        public Dictionary<string, object> Submission = new Dictionary<string, object>();
        public List<DataRequest> AllDataRequest = new List<DataRequest>();

        public SubmissionWrapper(CoreConnectionV8 coreConnection)
        {
            Core = coreConnection;
            GetAllDataRequest();
        }

        private void GetAllDataRequest()
        {
            AllDataRequest = Core.GetAllDataRequest();
        }

        public void Load(TestOrderInfo order)
        {
        }

        public void CreateMapping(TestOrderInfo order)
        {
            // Both dictionaries are replaced, so each call starts from an empty mapping rather
            // than adding to the last order's.
            Mapping = new Dictionary<string, string>();
            Submission = new Dictionary<string, object>();

            FormModelInfo formModel = Core.GetFormModel(order.ModelKey);
            var fields = JSON.Deserialize<Dictionary<string, ModelFieldInfo>>(formModel.Fields);

            Mapping["CreatedByEmail"] = "CreatedByEmail";
            Mapping["CreatedByClientKey"] = "CreatedByClientKey";
            Mapping["DateSubmitted"] = "DateSubmitted";

            foreach (var field in fields)
            {
                var modelField = field.Key;
                var modelFieldInfo = field.Value;

                // Example: label "Date of Birth" becomes "Date_of_Birth".
                string labelToUse = modelFieldInfo.Options.Label.Replace(" ", "_");

                // Fields whose name ends in "Other" keep the field name instead of the label.
                if (modelField.EndsWith("Other"))
                    labelToUse = modelField;

                if (modelFieldInfo.Type == "lookup")
                {
                    // Example: "FacilityKey" becomes "FacilityClientKey". Replace changes every
                    // "Key" in the name, not only the last one.
                    if (modelField.EndsWith("Key"))
                        labelToUse = modelField.Replace("Key", "ClientKey");

                    Mapping[modelField] = modelField;
                    Mapping[labelToUse] = labelToUse;

                    GetLookupInformation(modelFieldInfo);
                }
                else
                {
                    Mapping[modelField] = labelToUse;
                }
            }

            JSON.DumpToFile($"Mapping\\{order.ModelKey}.json", Mapping);
        }

        private void GetLookupInformation(ModelFieldInfo field)
        {
            // If no loaded data request has this key, the request key itself is used as the
            // prefix.
            string requestKey = field.DataParams.DataRequestKey;
            string repoOrGroupName = requestKey;
            DataRequest req = AllDataRequest.FirstOrDefault(x => x.Key == requestKey);

            if (req != null) repoOrGroupName = req.RepoName;

            foreach (var f in field.LookupFields)
            {
                // Example: repo "Facility" and lookup field "Name" add the entry "FacilityName"
                // mapped to itself.
                string entityField = $"{repoOrGroupName}{f.EntityField}";
                Mapping[entityField] = entityField;
            }
        }
    }
}
