/*
 * Declares the remote operations of the matching service and the cache policies that a project's
 * settings can select.
 */
using System.ServiceModel;


namespace SampleWebService
{
    /// <summary>
    /// The names must match the Cache setting text exactly, because it is read with Enum.TryParse.
    /// Each value decides whether matched values are added to the cache table after the result
    /// update.
    /// </summary>
    public enum CacheOptions
    {
        Allways=0,
        ExceptStrongDuplicates=1,
        ExceptDuplicates=2,
        None=3
    }
    /// <summary>
    /// Every member below is an OperationContract, so all of them, including Init and ReInit, are
    /// callable remotely.
    /// </summary>
    [ServiceContract]

    public interface IDmeApiWebService
    {
        [OperationContract]
        void Init();
        [OperationContract]
        void ReInit();
        [OperationContract]
        string[] GetErors();
        [OperationContract]
        string[] GetLoadedProjects();
        [OperationContract]
        void MatchAndInsert(string projName, long id, string[] values);
        [OperationContract]
        string MatchAndInsertSync(string projName, long id, string[] values);
        [OperationContract]
        string[] GetPathes();
        [OperationContract]
        bool AddToCachedTable(string projName, string[] matchihgValues);
        [OperationContract]
        string GetVersion();


    }
}
