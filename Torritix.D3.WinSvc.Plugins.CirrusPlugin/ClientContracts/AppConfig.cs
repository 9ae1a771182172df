namespace ClientContracts
{
    /// <summary>
    /// The client settings the fulfilment service hands out.
    /// </summary>
    public class AppConfig
    {
        public int SlowPollingFrequencyMin { get; set; }
    }
}
