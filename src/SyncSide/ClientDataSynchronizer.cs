namespace CysaFen.SyncSide
{
    /// <summary>
    /// The plug-in's start class: the host creates it with the client's data access and the
    /// support address, then calls Setup.
    /// </summary>
    public class ClientDataSynchronizer : DataSynchronizer
    {
        public ClientDataSynchronizer(IClientAccess dataAccess, string supportEmailAddress)
        {
            DataAccess = dataAccess;
            SupportEmailAddress = supportEmailAddress;
        }

        public override string SupportEmailAddress { get; }

        public override IClientAccess DataAccess { get; }
    }
}
