namespace SLBroker
{
    // functions of the SL hook that the broker calls by itself
    public enum HookFunction
    {
        /// <summary>
        /// Tests see a ping as [-pid, 0, pid].
        /// </summary>
        Ping = 0
    }
}
