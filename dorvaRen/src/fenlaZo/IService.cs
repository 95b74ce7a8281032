using System.ServiceModel;

namespace fenlaZo
{
    // Define a service contract.
    [ServiceContract(CallbackContract = typeof(IFenriZaServiceCallback))]
    public interface IFenriZaService
    {
        // The existence of the OperationContract attribute tells Windows Communication Foundation (WCF) 
        // that the method is part of a service contract.
        [OperationContract]
        int RegisterTerminal(string tid, int wtsSessionId, string sessionName);

        /// <summary>
        /// Terminals are identified by tid alone here, so tid must match the one given at
        /// registration.
        /// </summary>
        [OperationContract]
        int UnRegisterTerminal(string tid);

        [OperationContract]
        int KeepAlive(string tid);

        [OperationContract]
        bool InfoReq(string info);

        [OperationContract]
        int PackageEnableLoopback(string package);
    }

    /// <summary>
    /// Calls the service makes back into a registered terminal through the channel that terminal
    /// opened. Like the service contract, only methods marked OperationContract are exposed by WCF.
    /// </summary>
    public interface IFenriZaServiceCallback
    {
        [OperationContract]
        string SyncTerm();

        [OperationContract]
        string ProcessRequest(string uri, string dataIn);

        [OperationContract]
        string GetTid();

        [OperationContract]
        bool IsAlive();
    }

}
