namespace Google.Play.Games.Metrics
{
    /// <summary>
    /// Code of a logged event. The table that names the codes is not part of this library, so
    /// callers cast the numbers they log.
    /// </summary>
    public enum BattlestarEventCode
    {
        Unknown = 0,
    }
}
