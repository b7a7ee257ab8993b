// Stand-in for ETAP, the host program, which can't be had here and is not rebuilt. It is not ETAP:
// it holds a small project loaded from a JSON file and answers each call from that project and the
// call's arguments, so that the query service's jobs can run.
using System.Collections.Generic;
using System.Linq;
using ETAPInterface;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace EtapStandIn {
    /// <summary>
    /// The ETAP services object of the stand-in. Components are documents with ID, Type, Dbid, Feeder,
    /// Properties and optional GIS X, Y and GUID; see SampleProject.json for the whole project.
    /// </summary>
    public class EtapServicesStandIn : iEtapServices {
        private readonly BsonDocument project;
        private readonly List<BsonDocument> components;
        private readonly Dictionary<string, TSStudyCaseInfo> studyCases = new Dictionary<string, TSStudyCaseInfo>();
        private readonly Dictionary<string, List<string>> outputReports = new Dictionary<string, List<string>>();
        private double[] edgeContainer;

        /// <summary>
        /// The last timestamp given by SynchronizePlayback.
        /// </summary>
        public long PlaybackTimestamp { get; private set; }

        public EtapServicesStandIn(string projectJson) {
            project = BsonDocument.Parse(projectJson);
            components = project["Components"].AsBsonArray.Select(c => c.AsBsonDocument).ToList();
            foreach (var studyCase in project["StudyCases"].AsBsonArray) {
                var info = BsonSerializer.Deserialize<TSStudyCaseInfo>(studyCase["Info"].AsBsonDocument);
                studyCases[info.Name] = info;
                outputReports[info.Name] = studyCase["Reports"].AsBsonArray.ToStringList();
            }
        }

        public string GetProjectName() {
            return project["Name"].AsString;
        }

        public string GetProjectInfo() {
            return project["Info"].AsString;
        }

        public string RequestFeederMatrix(List<string> pds, string element, string feederId, List<string> trippedDevices, string classification) {
            var unknown = pds.Concat(trippedDevices).Append(element).FirstOrDefault(id => Find(id) == null);
            if (unknown != null) {
                return $"Unknown element {unknown}";
            }
            return components.Any(c => c["Feeder"] == feederId) ? string.Empty : $"Unknown feeder {feederId}";
        }

        public string TriggerFMSR(string faultedElement, List<string> feedersToSkip, string incidentNumber, List<string> trippingElements, ref List<TriggerFMSRStep> steps) {
            if (Find(faultedElement) == null) {
                return $"Unknown element {faultedElement}";
            }
            foreach (var id in trippingElements) {
                var component = Find(id);
                if (component == null) {
                    return $"Unknown element {id}";
                }
                var feeder = component["Feeder"].AsString;
                if (!feedersToSkip.Contains(feeder)) {
                    steps.Add(new TriggerFMSRStep {
                        Type = component["Type"].AsString,
                        Order = steps.Count + 1,
                        ComponentID = id,
                        NewState = "Open",
                        ActiveFeeder = feeder,
                        AdditionalInformation = $"Incident {incidentNumber}: isolates {faultedElement}",
                        AssociatedMM = string.Empty
                    });
                }
            }
            return string.Empty;
        }

        public string SelectComponentInDistributionView(Dbid id) {
            return components.Any(c => c["Dbid"] == id.Id) ? string.Empty : $"Unknown element Dbid {id.Id}";
        }

        public string SelectComponentInDistributionView(string component) {
            return Find(component) != null ? string.Empty : $"Unknown element {component}";
        }

        public string GetILSSources(int offset, ref List<ILSSource> sources, ref int count) {
            sources = Page(project["ILSSources"].AsBsonArray.ToList(), offset, out count).Select(s => new ILSSource {
                SourceDbid = s["Dbid"].AsBsonDocument.ToDbid(),
                Name = s["Name"].AsString,
                MultiMeterDbid = s["MultiMeterDbid"].AsBsonDocument.ToDbid(),
                MultiMeterName = s["MultiMeterName"].AsString,
                RatingKW = s["RatingKW"].ToDouble(),
                RatingKV = s["RatingKV"].ToDouble(),
                ReversePolarity = s["ReversePolarity"].AsBoolean
            }).ToList();
            return string.Empty;
        }

        public string GetILSTriggers(int offset, out List<ILSTrigger> triggers, out int count) {
            triggers = Page(project["ILSTriggers"].AsBsonArray.Select(t => t.AsBsonDocument.ToILSTrigger()).ToList(), offset, out count);
            return string.Empty;
        }

        public string GetComponentInfo(List<ComponentInfoRequest> requests, List<string> types, out List<ComponentInfo> results) {
            results = new List<ComponentInfo>();
            foreach (var request in requests) {
                var component = Find(request.ComponentID);
                if (component == null) {
                    return $"Unknown element {request.ComponentID}";
                }
                var properties = component["Properties"].AsBsonDocument;
                if (types.Contains(component["Type"].AsString)) {
                    results.Add(new ComponentInfo {
                        ComponentID = request.ComponentID,
                        Type = component["Type"].AsString,
                        Properties = request.Properties.Where(properties.Contains).ToDictionary(p => p, p => properties[p].ToString())
                    });
                }
            }
            return string.Empty;
        }

        public string TSStudyCase(ILSTrigger trigger, string studyName, int triggerTime, bool useExistingTriggerAction, int tripDelay, int totalSimulation,
                                  string presentation, string revision, string configuration, string outputReport, bool runNow) {
            if (!project["Presentations"].AsBsonArray.Contains(presentation)) {
                return $"Unknown presentation {presentation}";
            }
            if (!project["Revisions"].AsBsonArray.Contains(revision)) {
                return $"Unknown revision {revision}";
            }
            if (!project["Configurations"].AsBsonArray.Contains(configuration)) {
                return $"Unknown configuration {configuration}";
            }

            studyCases[studyName] = new TSStudyCaseInfo {
                Name = studyName,
                TriggerName = trigger.TriggerName,
                TriggerTime = triggerTime,
                UseExistingTriggerAction = useExistingTriggerAction,
                TripDelay = tripDelay,
                TotalSimulation = totalSimulation,
                Presentation = presentation,
                Revision = revision,
                Configuration = configuration,
                OutputReport = outputReport
            };
            if (!outputReports.ContainsKey(studyName)) {
                outputReports[studyName] = new List<string>();
            }
            if (runNow) {
                outputReports[studyName].Add(outputReport);
            }
            return string.Empty;
        }

        public string GetTSPresentations(int offset, out List<string> presentations, out int count) {
            presentations = Page(project["Presentations"].AsBsonArray.ToStringList(), offset, out count);
            return string.Empty;
        }

        public string GetTSRevisions(int offset, out List<string> revisions, out int count) {
            revisions = Page(project["Revisions"].AsBsonArray.ToStringList(), offset, out count);
            return string.Empty;
        }

        public string GetTSConfigurations(int offset, out List<string> configurations, out int count) {
            configurations = Page(project["Configurations"].AsBsonArray.ToStringList(), offset, out count);
            return string.Empty;
        }

        public string GetTSOutputReports(int offset, string studyName, out List<string> reports, out int count) {
            List<string> all;
            reports = null;
            count = 0;
            if (!outputReports.TryGetValue(studyName, out all)) {
                return $"Unknown study case {studyName}";
            }
            reports = Page(all, offset, out count);
            return string.Empty;
        }

        public string GetTSStudyCaseNames(int offset, out List<string> names, out int count) {
            names = Page(studyCases.Keys.ToList(), offset, out count);
            return string.Empty;
        }

        public string GetTSStudyCaseInfo(string name, out TSStudyCaseInfo info) {
            return studyCases.TryGetValue(name, out info) ? string.Empty : $"Unknown study case {name}";
        }

        public string SynchronizePlayback(long timestamp) {
            PlaybackTimestamp = timestamp;
            return string.Empty;
        }

        public string PDEComparatorQuery(int compareTask, string value) {
            return LookUp(compareTask, value);
        }

        public string PDEConnectionQuery(int compareTask, string value) {
            return LookUp(compareTask, value);
        }

        public float PDEIniQuery(string value) {
            return (float) project["INI"][value].ToDouble();
        }

        public string PDEGatherAllOLVOnlyElementsQuery() {
            return new BsonArray(components.Except(GISElements())).ToJson();
        }

        public string PDEGetProjectGISCeilingAndFloor() {
            var xs = GISElements().Select(c => c["X"].ToDouble()).ToList();
            var ys = GISElements().Select(c => c["Y"].ToDouble()).ToList();
            return new BsonDocument {
                { "floorX", xs.Min() },
                { "floorY", ys.Min() },
                { "ceilingX", xs.Max() },
                { "ceilingY", ys.Max() }
            }.ToJson();
        }

        public void PDESetEdgeContainerForIncremental(double floorX, double floorY, double ceilingX, double ceilingY) {
            edgeContainer = new[] { floorX, floorY, ceilingX, ceilingY };
        }

        public void PDEClearEdgeContainerForIncremental() {
            edgeContainer = null;
        }

        public bool PDEAuditGUIDMap() {
            return components.All(c => c.Contains("GUID"));
        }

        public bool PDEGISIncrementalNeeded() {
            return edgeContainer != null && GISElements().Any(c => c["X"].ToDouble() >= edgeContainer[0] && c["Y"].ToDouble() >= edgeContainer[1] &&
                                                                   c["X"].ToDouble() <= edgeContainer[2] && c["Y"].ToDouble() <= edgeContainer[3]);
        }

        public string PDEGatherAllGISElementsQuery() {
            return new BsonArray(GISElements()).ToJson();
        }

        public string PDEGatherWarehousesQuery() {
            return project["Warehouses"].ToJson();
        }

        public string PDEGetProjectRevisionName() {
            return new BsonDocument { { "Project", project["Name"] }, { "Revision", project["Revision"] } }.ToJson();
        }

        private BsonDocument Find(string id) {
            return components.FirstOrDefault(c => c["ID"] == id);
        }

        private IEnumerable<BsonDocument> GISElements() {
            return components.Where(c => c.Contains("X") && c.Contains("Y"));
        }

        /// <summary>
        /// The compared value's component, found by ID or GUID; null when the project lacks it.
        /// </summary>
        private string LookUp(int compareTask, string value) {
            var component = components.FirstOrDefault(c => c["ID"] == value || c.GetValue("GUID", BsonNull.Value) == value);
            return new BsonDocument { { "compareTask", compareTask }, { "component", (BsonValue) component ?? BsonNull.Value } }.ToJson();
        }

        private static List<T> Page<T>(List<T> all, int offset, out int count) {
            count = all.Count;
            return all.Skip(offset).ToList();
        }
    }
}
