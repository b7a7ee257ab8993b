/*
 * Starts one WCF service for all tests in this class by handing an EtapServicesStandIn, loaded
 * from SampleProject.json, to LordelinWCFHelper, then calls it through a WSHttpBinding channel at
 * the port read from etaps.WCFConfig.xml. Most tests send a JSON command to DoCommand and check
 * the parsed reply's success, result, results, numResults or error fields; project-name and PDE
 * methods are called on the client directly. Because xUnit shares one ServiceFixture across the
 * class, project changes made by one test, such as new study cases and their reports, stay for
 * later tests, so each test uses its own study name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceModel;
using DraleVia;
using ETAPInterface;
using EtapStandIn;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Xunit;

namespace ETAP_Query_Service.Tests {
    /// <summary>
    /// Serves the sample project as ETAP does: the ETAP stand-in handed to LordelinWCFHelper, with a WCF client at the configured address.
    /// </summary>
    public sealed class ServiceFixture : IDisposable {
        /// <summary>
        /// Public so tests can read project state changed through the service, such as
        /// PlaybackTimestamp; field initializers run before the constructor body, so this and Port
        /// are set before the constructor uses them.
        /// </summary>
        public readonly EtapServicesStandIn Etap = new EtapServicesStandIn(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleProject.json")));
        /// <summary>
        /// A null folder makes ReadConfig look in the test's base directory, the same file name the
        /// EtapStandIn Program reads to print its address.
        /// </summary>
        public readonly int Port = EtapWCFConfigXml.ReadConfig("etaps", null).Server.Port;
        public readonly iETAPWCF Client;
        private readonly LordelinWCFHelper helper;
        private readonly ChannelFactory<iETAPWCF> factory;

        public ServiceFixture() {
            helper = new LordelinWCFHelper(Etap);
            // Asserting here makes the fixture fail to build when the service cannot start, so
            // every test in the class fails with this cause.
            Assert.True(helper.StartService());
            factory = new ChannelFactory<iETAPWCF>(new WSHttpBinding(SecurityMode.None), $"http://localhost:{Port}/EtapQueryServices/iEtapWCF");
            // One channel is created once and used by every test.
            Client = factory.CreateChannel();
        }

        public void Dispose() {
            // Closing the factory first also closes its channel while the service still listens.
            factory.Close();
            helper.StopService();
        }
    }

    public class QueryServiceTests : IClassFixture<ServiceFixture> {
        private readonly ServiceFixture service;

        public QueryServiceTests(ServiceFixture service) {
            this.service = service;
        }

        /// <summary>
        /// Parses the reply as a JSON object; a reply that is not valid JSON makes
        /// BsonDocument.Parse throw.
        /// </summary>
        private BsonDocument Do(string json) {
            return BsonDocument.Parse(service.Client.DoCommand(json));
        }

        private void Succeeds(string json) {
            Assert.True(Do(json)["success"].AsBoolean);
        }

        /// <summary>
        /// Fails the test on success true; a reply without an error field throws
        /// KeyNotFoundException from the indexer.
        /// </summary>
        private string Error(string json) {
            var response = Do(json);
            Assert.False(response["success"].AsBoolean);
            return response["error"].AsString;
        }

        /// <summary>
        /// Presentation, revision and configuration must appear in the project's lists, or
        /// EtapServicesStandIn.TSStudyCase rejects the call; runNow true makes it append
        /// outputReport to the study's report list.
        /// </summary>
        private BsonDocument TSStudyCase(string studyName, string outputReport) {
            var parameters = BsonDocument.Parse("{triggerTime: 2, useExistingTriggerAction: false, tripDelay: 3, totalSimulation: 20, runNow: true, " +
                                                "presentation: 'GeoView', revision: 'Summer', configuration: 'Emergency'}");
            // The trigger is the project's first ILS trigger, so the study case gets that
            // trigger's name, which TSStudyCaseIsSeenByTheStudyCaseQueries expects to be Gen1Trip.
            parameters.Add("triggerInfo", Do("{cmd: 'GetILSTriggers', offset: 0}")["results"][0]).Add("studyName", studyName).Add("outputReport", outputReport);
            return Do(new BsonDocument { { "cmd", "TSStudyCase" }, { "params", parameters } }.ToJson());
        }

        /// <summary>
        /// Keeps array order, so assertions on the result also check the order of elements.
        /// </summary>
        private static string[] IDs(string json) {
            return BsonSerializer.Deserialize<BsonArray>(json).Select(c => c["ID"].AsString).ToArray();
        }

        [Fact]
        public void ProjectNameInfoAndRevision() {
            Assert.Equal("SampleDistribution", service.Client.GetProjectName());
            Assert.StartsWith("Sample distribution project", service.Client.GetProjectInfo());
            Assert.Equal(BsonDocument.Parse("{Project: 'SampleDistribution', Revision: 'Base'}"), BsonDocument.Parse(service.Client.PDEGetProjectRevisionName()));
        }

        [Fact]
        public void StartServiceListensOnLocalhostOnlyAndAnswersFalseWhenTheHostCannotBeMade() {
            // First IPv4 address that is not loopback; with none, the listening check below is
            // skipped.
            var external = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
                                           .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            if (external != null) {
                // A connection to the service port through that address must be refused, so the
                // listener is expected to be bound to localhost only.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(external, service.Port));
            }

            // A configuration whose service entry names a behaviorConfiguration that the file does
            // not define, so hosting that service cannot be set up.
            var config = Path.GetTempFileName();
            File.WriteAllText(config, "<configuration><system.serviceModel><services><service name='DraleVia.LordelinWCFBaseCmds' behaviorConfiguration='Missing'/>" +
                                      "</services></system.serviceModel></configuration>");
            // A configuration file is fixed when an AppDomain is created, so a new domain is
            // needed to use it; the same ApplicationBase lets it load the same assemblies.
            var domain = AppDomain.CreateDomain("BadConfig", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            // The project JSON holds only the two arrays the EtapServicesStandIn constructor
            // reads; the result comes back through domain data.
            domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("started", new LordelinWCFHelper(new EtapServicesStandIn("{Components: [], StudyCases: []}")).StartService()));
            // The test expects StartService to report the failure by returning false.
            Assert.False((bool) domain.GetData("started"));
            AppDomain.Unload(domain);
            File.Delete(config);
        }

        [Fact]
        public void RequestFeederMatrix() {
            // All named elements and feeder F1 exist in the sample project, so success is
            // expected.
            Succeeds("{cmd: 'RequestFeederMatrix', params: {PDs: ['CB1'], element: 'Load1', feederId: 'F1', trippedDevices: ['CB1'], classification: 'Permanent'}}");
        }

        [Fact]
        public void TriggerFMSR() {
            // CB2's feeder is skipped, so only CB1 gives a step, numbered 1; IncidentNumber is
            // sent as a number and expected back as the string "42".
            var result = Do("{cmd: 'TriggerFMSR', params: {FaultedElement: 'Load1', FeedersToSkip: ['F2'], IncidentNumber: 42, TrippingElements: ['CB1', 'CB2']}}")["result"];
            Assert.Equal("42", result["IncidentNumber"]);
            var step = result["Steps"].AsBsonArray.Single();
            // Only these four fields of the step are compared.
            Assert.Equal(BsonDocument.Parse("{Order: 1, ComponentID: 'CB1', NewState: 'Open', ActiveFeeder: 'F1'}"),
                         new BsonDocument(step.AsBsonDocument.Where(e => new[] { "Order", "ComponentID", "NewState", "ActiveFeeder" }.Contains(e.Name))));
        }

        [Fact]
        public void SelectComponentInDistributionViewByComponentAndByDbid() {
            Succeeds("{cmd: 'SelectComponentInDistributionView', params: {Component: 'CB1'}}");
            // The sample project has a component with Dbid 6.
            Succeeds("{cmd: 'SelectComponentInDistributionView', params: {Dbid: {Id: 6}}}");
        }

        [Fact]
        public void GetILSSources() {
            // Offset 1 skips the first of two sources: numResults is the total of 2, while results
            // holds the one remaining source.
            var response = Do("{cmd: 'GetILSSources', offset: 1}");
            Assert.Equal(2, response["numResults"]);
            Assert.Equal(BsonDocument.Parse("{Dbid: {Id: 102}, Name: 'Utility', MultiMeterDbid: {Id: 202}, MultiMeterName: 'MM2', RatingKW: 20000.0, RatingKV: 69.0, ReversePolarity: true}"),
                         response["results"].AsBsonArray.Single());
        }

        [Fact]
        public void GetILSTriggers() {
            var response = Do("{cmd: 'GetILSTriggers', offset: 1}");
            Assert.Equal(2, response["numResults"]);
            var trigger = response["results"].AsBsonArray.Single();
            Assert.Equal("UtilityLoss", trigger["TriggerName"]);
            // Tags and Extra must come through the reply unchanged.
            Assert.Equal(new BsonArray { "CB2.Status", "MM2.KW" }, trigger["Tags"]);
            Assert.Equal(new BsonDocument("Zone", "North"), trigger["Extra"]);
        }

        [Fact]
        public void GetComponentInfo() {
            // Load1 exists but its type is not in ComponentTypes, so only CB1 is returned;
            // property values come back as strings.
            var response = Do("{cmd: 'GetComponentInfo', params: {ComponentTypes: ['Breaker'], ComponentInfoRequestItems: " +
                              "[{ComponentID: 'CB1', Properties: ['Rating']}, {ComponentID: 'Load1', Properties: ['KW']}]}}");
            Assert.Equal(BsonDocument.Parse("{ComponentID: 'CB1', Type: 'Breaker', Properties: {Rating: '600A'}}"), response["results"].AsBsonArray.Single());
        }

        [Fact]
        public void TSStudyCaseIsSeenByTheStudyCaseQueries() {
            Assert.True(TSStudyCase("TS-New", "TS-New-Report")["success"].AsBoolean);
            // The new study case appears in the names, its info and its report list.
            Assert.Contains("TS-New", Do("{cmd: 'GetTSStudyCaseNames', offset: 0}")["results"].AsBsonArray);
            var info = Do("{cmd: 'GetTSStudyCaseInfo', params: {name: 'TS-New'}}")["result"]["info"];
            Assert.Equal(BsonDocument.Parse("{Name: 'TS-New', TriggerName: 'Gen1Trip', TriggerTime: 2, UseExistingTriggerAction: false, TripDelay: 3, TotalSimulation: 20, " +
                                            "Presentation: 'GeoView', Revision: 'Summer', Configuration: 'Emergency', OutputReport: 'TS-New-Report'}"), info);
            // runNow was true, so the one report given is the study's only report.
            Assert.Equal(new BsonArray { "TS-New-Report" }, Do("{cmd: 'GetTSOutputReports', offset: 0, params: {studyName: 'TS-New'}}")["results"]);
        }

        [Fact]
        public void GetTSPresentationsRevisionsAndConfigurations() {
            // The whole reply is compared, so it may hold no other fields; offset 1 of 2 leaves
            // one item while numResults stays 2.
            Assert.Equal(BsonDocument.Parse("{success: true, numResults: 2, results: ['GeoView']}"), Do("{cmd: 'GetTSPresentations', offset: 1}"));
            Assert.Equal(BsonDocument.Parse("{success: true, numResults: 2, results: ['Summer']}"), Do("{cmd: 'GetTSRevisions', offset: 1}"));
            Assert.Equal(BsonDocument.Parse("{success: true, numResults: 2, results: ['Emergency']}"), Do("{cmd: 'GetTSConfigurations', offset: 1}"));
        }

        [Fact]
        public void SynchronizePlayback() {
            // The timestamp is beyond the Int32 range, so it must reach the project as a 64-bit
            // value.
            Succeeds("{cmd: 'SynchronizePlayback', params: {timestamp: 1700000000000}}");
            Assert.Equal(1700000000000, service.Etap.PlaybackTimestamp);
        }

        [Fact]
        public void PDEQueries() {
            var client = service.Client;
            Assert.Equal("CB1", BsonDocument.Parse(client.PDEComparatorQuery(0, "cb1"))["component"]["ID"]);
            // A value matching no component gives a null component, not an error.
            Assert.Equal(BsonNull.Value, BsonDocument.Parse(client.PDEConnectionQuery(2, "Gone"))["component"]);
            Assert.Equal(0.001f, client.PDEIniQuery("Tolerance"));

            // Components without both X and Y are OLV-only; the GIS list keeps project order.
            Assert.Equal(new[] { "CB2", "Load2" }, IDs(client.PDEGatherAllOLVOnlyElementsQuery()));
            Assert.Equal(new[] { "Bus1", "CB1", "Load1", "Bus2" }, IDs(client.PDEGatherAllGISElementsQuery()));
            Assert.Equal(BsonDocument.Parse("{floorX: 10.0, floorY: 5.0, ceilingX: 30.0, ceilingY: 25.0}"), BsonDocument.Parse(client.PDEGetProjectGISCeilingAndFloor()));
            // The box spans X 0 to 11 and Y 0 to 21, and the GIS floor is X 10, Y 5, so at least
            // one GIS element in the sample lies inside it.
            client.PDESetEdgeContainerForIncremental(0, 0, 11, 21);
            Assert.True(client.PDEGISIncrementalNeeded());
            client.PDEClearEdgeContainerForIncremental();
            // With the box cleared, no incremental update is needed, whatever the element
            // positions.
            Assert.False(client.PDEGISIncrementalNeeded());

            // At least one sample component has no GUID.
            Assert.False(client.PDEAuditGUIDMap());
            Assert.Equal("Central Yard", BsonSerializer.Deserialize<BsonArray>(client.PDEGatherWarehousesQuery())[0]["Name"]);
        }

        [Fact]
        public void ErrorsAnswerSuccessFalseWithTheError() {
            Assert.Equal("Unsupported command: Nope", Error("{cmd: 'Nope'}"));
            Assert.NotEmpty(Error("{cmd: "));
            // A missing required field is named in quotes in the error.
            Assert.Contains("'offset'", Error("{cmd: 'GetTSRevisions'}"));
            Assert.Contains("'FaultedElement'", Error("{cmd: 'TriggerFMSR', params: {}}"));
            // An error message from the project is passed through unchanged.
            Assert.Equal("Unknown element NoSuch", Error("{cmd: 'SelectComponentInDistributionView', params: {Component: 'NoSuch'}}"));
        }

        [Fact]
        public void APageOverTheTransportSizeIsCutAndKeepsItsTotal() {
            // Each call rewrites the TS-Long study case, but its report list already exists after
            // the first call, so the list grows to three reports of about 1001 characters each.
            for (var i = 0; i < 3; i++) {
                Assert.True(TSStudyCase("TS-Long", new string('r', 1000) + i)["success"].AsBoolean);
            }
            var response = Do("{cmd: 'GetTSOutputReports', offset: 0, params: {studyName: 'TS-Long'}}");
            Assert.Equal(3, response["numResults"]);
            // Only two reports fit the transport size, yet numResults still gives the full total
            // of 3.
            Assert.Equal(2, response["results"].AsBsonArray.Count);
        }
    }
}
