using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace RTD
{
    /// <summary>
    /// The contract of the RTD addin, which owns the values, at net.pipe://localhost/GTOClient.
    /// </summary>
    [ServiceContract]
    public interface IRTDMethods
    {
        [OperationContract]
        void RegisterSession(Guid sessionId);

        /// <summary>Seconds until the next timer tick.</summary>
        [OperationContract]
        int GetRefreshInterval();

        [OperationContract]
        object RegisterTopicId(int topicId, string methodNameOrValType, string cusip, Guid sessionId);

        [OperationContract]
        object RegisterAdvancedTopicId(int topicId, string options, Array rtdTopics, Guid sessionId, ref bool getNewValues);

        /// <summary>The values changed since the last call, by topic id.</summary>
        [OperationContract]
        IDictionary<int, object> GetUpdates();

        [OperationContract]
        void UnregisterTopicId(int topicId);

        [OperationContract]
        void ServerTerminate(Guid sessionId);
    }
}
