using System.ServiceModel;
using LANDETRO.Directory.Data;

namespace LANDETRO.Directory.API
{
    /// <summary>
    /// Sign-in of directory users.
    /// </summary>
    [ServiceContract]
    public interface ISecurity
    {
        /// <summary>
        /// The user's principal, or null when the user is not found.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        GFIDSPrincipal Authenticate(string username, string password);

        [OperationContract]
        [FaultContract(typeof(LANDETRODirectoryException))]
        [FaultContract(typeof(GFIDSError))]
        bool ValidateCredentials(string username, string password);
    }
}
