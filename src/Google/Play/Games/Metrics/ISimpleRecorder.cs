namespace Google.Play.Games.Metrics
{
    /// Narrow interface for components which don't need to know about the big functionality of
    /// IRecorder/IRecorderState.
    public interface ISimpleRecorder
    {
        /// <summary>
        /// recordDetails may be omitted for events without details.
        /// </summary>
        void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails recordDetails = null);
    }
}
