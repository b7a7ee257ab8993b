/*
 * Defines the calls the query service makes into ETAP: project queries, feeder matrix and FMSR
 * requests, ILS and transient stability lookups, playback synchronization and the PDE queries.
 * Results other than the status come back through out or ref parameters, next to the returned
 * status string.
 */
using System.Collections.Generic;

namespace ETAPInterface {
    /// <summary>
    /// The ETAP services object that ETAP hands to the query service. Each method that answers
    /// a string command returns an empty string on success, else a human-readable error.
    /// </summary>
    public interface iEtapServices {
        string GetProjectName();
        string GetProjectInfo();
        string RequestFeederMatrix(List<string> pds, string element, string feederId, List<string> trippedDevices, string classification);
        /// <summary>
        /// Because steps is ref, the caller must pass an assigned list, and the method may replace
        /// it.
        /// </summary>
        string TriggerFMSR(string faultedElement, List<string> feedersToSkip, string incidentNumber, List<string> trippingElements, ref List<TriggerFMSRStep> steps);
        /// <summary>
        /// This overload picks the component by database id, and the next one picks it by the
        /// component string.
        /// </summary>
        string SelectComponentInDistributionView(Dbid id);
        string SelectComponentInDistributionView(string component);
        /// <summary>
        /// Unlike the other list getters, which use out, sources and count are both ref here, so
        /// both must be assigned before the call.
        /// </summary>
        string GetILSSources(int offset, ref List<ILSSource> sources, ref int count);
        string GetILSTriggers(int offset, out List<ILSTrigger> triggers, out int count);
        string GetComponentInfo(List<ComponentInfoRequest> requests, List<string> types, out List<ComponentInfo> results);
        /// <summary>
        /// Its parameters match the fields of TSStudyCaseInfo, plus the trigger and runNow.
        /// </summary>
        string TSStudyCase(ILSTrigger trigger, string studyName, int triggerTime, bool useExistingTriggerAction, int tripDelay, int totalSimulation,
                           string presentation, string revision, string configuration, string outputReport, bool runNow);
        string GetTSPresentations(int offset, out List<string> presentations, out int count);
        string GetTSRevisions(int offset, out List<string> revisions, out int count);
        string GetTSConfigurations(int offset, out List<string> configurations, out int count);
        string GetTSOutputReports(int offset, string studyName, out List<string> reports, out int count);
        string GetTSStudyCaseNames(int offset, out List<string> names, out int count);
        string GetTSStudyCaseInfo(string name, out TSStudyCaseInfo info);
        string SynchronizePlayback(long timestamp);
        string PDEComparatorQuery(int compareTask, string value);
        string PDEConnectionQuery(int compareTask, string value);
        float PDEIniQuery(string value);
        string PDEGatherAllOLVOnlyElementsQuery();
        string PDEGetProjectGISCeilingAndFloor();
        void PDESetEdgeContainerForIncremental(double floorX, double floorY, double ceilingX, double ceilingY);
        void PDEClearEdgeContainerForIncremental();
        bool PDEAuditGUIDMap();
        bool PDEGISIncrementalNeeded();
        string PDEGatherAllGISElementsQuery();
        string PDEGatherWarehousesQuery();
        string PDEGetProjectRevisionName();
    }
}
