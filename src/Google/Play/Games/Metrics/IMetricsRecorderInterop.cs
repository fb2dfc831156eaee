namespace Google.Play.Games.Metrics
{
    /// Interop layer providing a stub interface to the native code that powers our Recorder API.
    /// This is needed to allow us to simulate metrics in unit tests without relying on DLLs.
    public interface IMetricsRecorderInterop
    {
        /// <summary>
        /// The implementation ignores this return value; only an exception marks initialization as
        /// failed.
        /// </summary>
        bool InitializeRecorder(int logSource, byte[] serializedBattlestarClientInfo, int clientInfoSize);
        
        /// Gets the authentication account session invariants (the fields stored in those same
        /// invariants).
        /// Note: to implement this function with the marshaling I want, this   will have a fairly
        /// complex interface. Here's how it works:
        /// 1. GetAccountSessionInvariants(invariantsBuffer = nullptr, invariantsBuffersize == 0)
        /// returns the amount of space in bytes needed to receive the result.
        /// 2. The caller allocates a byte stream
        /// 3. GetAccountSessionInvariants(invariantsBuffer = &<caler buffer>,
        /// invariantsBuffersize == sizeof(<caller buffer>)) attempts to copy the serialized
        /// protobuf out into the caller buffer.
        ///
        long GetSessionInvariants(byte[] invariantsBuffer, long invariantsBufferSize);
        /// <summary>
        /// Returns false when the native merge fails; callers log it and carry on.
        /// </summary>
        bool MergeSessionInvariants(byte[] serializedSessionInvariants, int invariantsSize);

        /// Get the recorder / battlestar global state values.
        /// Pattern of use map to GetAccountSessionInvariants for this one,
        /// but the structure of data returned is a bit different. Please see
        /// global_invariants.proto
        /// NOTE: This will work BEFORE initialization, in which case, it may not have any
        /// values in it, but you can set them.
        long GetGlobalState(byte[] globalStateBuffer, long bufferSize);
        /// <summary>
        /// Same contract as MergeSessionInvariants; the implementation signals subscribers even on
        /// false.
        /// </summary>
        bool MergeGlobalState(byte[] serializedGlobalState, int globalStateSize);
        
        void SetZwiebackCookie(string cookie);
        void SetExperimentToken(byte[] experimentTokenBytes, int bytesLength);
        /// <summary>
        /// The implementation reads bytesLength from the array, so it always matches the array
        /// size.
        /// </summary>
        void SetKeyedExperimentToken(int key, byte[] experimentTokenBytes, int bytesLength);
        void ClearExperimentToken();
        void ClearKeyedExperimentToken(int key);
        void SetOauthToken(string newOAuthToken);
        void AddTestCode(int testCode);
        void AddInstantEvent(int eventCode);
        void AddInstantEventWithDescriptor(int eventCode, long descriptor);
        void AddInstantEventWithMetric(int eventCode, long metricValue);
        void AddInstantEventWithSerializedDetails(int eventCode, byte[] serializedDetails, int detailsSize);
        void AddInstantEventWithDescriptorAndSerializedDetails(int eventCode, long descriptor, byte[] serializedDetails, int detailsSize);
        void AddInstantEventWithMetricAndSerializedDetails(int eventCode, long metricValue, byte[] serializedDetails, int detailsSize);
        void AddInstantEventWithPackageName(int eventCode, string packageName);
        void AddInstantEventWithPackageDetails(int eventCode, string packageName, string versionString, int versionCode);
        void AddInstantEventWithDescriptorAndPackageName(int eventCode, long descriptor, string packageName);
        void AddInstantEventWithDescriptorAndPackageDetails(int eventCode, long descriptor, string packageName, string versionString, int versionCode);
        void AddInstantEventWithMetricAndPackageName(int eventCode, long metricValue, string packageName);
        void AddInstantEventWithMetricAndPackageDetails(int eventCode, long metricValue, string packageName, string versionString, int versionCode);
        void IncrementHighFrequencyEvent(int eventCode);
        bool MergeSummarizedMetric(int eventCode, byte[] serializedDetails, int detailsSize);
        void IncrementHighFrequencyEventStep(int eventCode, long step);
        void IncrementHighFrequencyDescriptorEvent(int eventCode, long descriptor);
        void IncrementHighFrequencyDescriptorEventStep(int eventCode, long descriptor, long step);
        void IncrementHistogramMetric(int eventCode, long metricValue);
        /// <summary>
        /// The returned id is the only handle for ending or cancelling that duration event.
        /// </summary>
        ulong StartDurationEvent(int eventCode);
        /// <summary>
        /// Takes an id from StartDurationEvent; false means the event could not be ended.
        /// </summary>
        bool EndDurationEvent(ulong durationEventId);
        bool CancelDurationEvent(ulong durationEventId);
        void AddDurationEvent(int eventCode, long durationMs);
        void StartNewSession();
        void ShutdownRecorder();
        void GetLastBatchDebugString(System.Text.StringBuilder str, int len);


        // Object-oriented (multiple AccountInfo) code replaces static embedding.
        // Account manipulation is done by this OO API and the declaration of
        // account specific events is inline in the static code table (see
        // play_games_metrics/event_codes.json)
        /* Account manipulation */
        int AddAccount();

        /// <summary>
        /// The id must come from AddAccount; the bool reports whether removal succeeded.
        /// </summary>
        bool RemoveAccount(int accountId);

        bool SetAccessTokenForAccount(int accountId, string newOAuthToken);
        
        bool AddInstantEventForAccount(int accountId,
                                       int eventCode,
                                       byte[] serializedDetails,
                                       int detailsSize);
        bool IncrementHighFrequencyEventForAccount(int accountId, int eventCode, long step);
        bool IncrementHighFrequencyDescriptorEventForAccount(int accountId, int eventCode, long descriptor, long step,
            byte[] serializedDetails, int detailsSize);
        bool IncrementHistogramMetricForAccount(int accountId, int eventCode, long metricValue,
                                                byte[] serializedDetails, int detailsSize);
        bool MergeSummarizedMetricForAccount(int accountId, int eventCode, byte[] serializedDetails, int detailsSize);
        /// <summary>
        /// The returned id must be used with the same accountId when ending or cancelling.
        /// </summary>
        ulong StartDurationEventForAccount(int accountId, int eventCode);
        bool EndDurationEventForAccount(int accountId, ulong durationEventId);
        bool CancelDurationEventForAccount(int accountId, ulong durationEventId);
        bool AddDurationEventForAccount(int accountId, int eventCode, long durationMs);
        bool IncrementSummarizedMetricForAccount(int accountId, int eventCode, long metricValue,
                                                byte[] serializedDetails, int detailsSize);
    }
}
