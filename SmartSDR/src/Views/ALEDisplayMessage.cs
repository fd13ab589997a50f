namespace SmartSDR.Views
{
    /// <summary>
    /// One row of the ALE messenger's message list
    /// </summary>
    public class ALEDisplayMessage
    {
        /// <summary>
        /// Text already formatted when the row is built; here, UTC time of day.
        /// </summary>
        public string DateTime { get; set; }
        public string Gen { get; set; }
        public string ToStation { get; set; }
        public string FromStation { get; set; }
        public string Message { get; set; }
    }
}
