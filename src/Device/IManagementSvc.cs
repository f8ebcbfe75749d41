namespace Device
{
    using message.common;
    using message.communication;
    using message.operation.usermng;
    using message.realtime;

    /// <summary>
    /// Interface of management service
    /// </summary>
    public interface IManagementSvc
    {
        /// <summary>
        /// Start the management service
        /// </summary>
        /// <param name="url">Service url</param>
        void Start(string url);

        /// <summary>
        /// Stop the management service
        /// </summary>
        void Stop();

        /// <summary>
        /// Update realtime user status
        /// </summary>
        /// <param name="updateRealtimeUserStatus">User status request</param>
        /// <returns>Response of the request</returns>
        UpdateRealtimeUserStatusResponse UpdateRealtimeUserStatus(UpdateRealtimeUserStatus updateRealtimeUserStatus);

        /// <summary>
        /// Batch update instrument realtime info
        /// </summary>
        /// <param name="batchUpdateInstrumentRealtimeInfo">Realtime info request</param>
        /// <returns>Common response</returns>
        CommonResponse BatchUpdateInstrumentRealtimeInfo(BatchUpdateInstrumentRealtimeInfo batchUpdateInstrumentRealtimeInfo);

        /// <summary>
        /// Add a message post
        /// </summary>
        /// <param name="message">Message to post</param>
        /// <returns>Common response</returns>
        CommonResponse AddMessagePost(AddmessagePost message);
    }
}
