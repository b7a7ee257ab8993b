/*
 * Declares the operations a WCF client can call on the ETAP query service, and each one marked
 * OperationContract is exposed over the channel. The PDE operations share their names and
 * signatures with the matching iEtapServices methods.
 */
using System.ServiceModel;

namespace ETAPInterface {
    /// <summary>
    /// WCF contract of the ETAP query service, served by LordelinWCFBaseCmds.
    /// </summary>
    [ServiceContract]
    public interface iETAPWCF {
        [OperationContract]
        string GetProjectName();

        [OperationContract]
        string GetProjectInfo();

        /// <summary>
        /// Takes and returns JSON text, whose command payloads EtapServiceUtilities converts to and
        /// from BSON.
        /// </summary>
        [OperationContract]
        string DoCommand(string json);

        [OperationContract]
        string PDEComparatorQuery(int compareTask, string value);

        [OperationContract]
        string PDEConnectionQuery(int compareTask, string value);

        [OperationContract]
        float PDEIniQuery(string value);

        [OperationContract]
        string PDEGatherAllOLVOnlyElementsQuery();

        [OperationContract]
        string PDEGetProjectGISCeilingAndFloor();

        [OperationContract]
        void PDESetEdgeContainerForIncremental(double floorX, double floorY, double ceilingX, double ceilingY);

        [OperationContract]
        void PDEClearEdgeContainerForIncremental();

        [OperationContract]
        bool PDEAuditGUIDMap();

        [OperationContract]
        bool PDEGISIncrementalNeeded();

        [OperationContract]
        string PDEGatherAllGISElementsQuery();

        [OperationContract]
        string PDEGatherWarehousesQuery();

        [OperationContract]
        string PDEGetProjectRevisionName();
    }
}
