namespace RalteVex.DzielnikIntegration.Entities
{
    /// <summary>
    /// Ustawienia integracji z dzielnik.com, uzupełniane w panelu.
    /// </summary>
    public class DzielnikIntegrationSettings
    {
        /// <summary>
        /// Only the row with the lowest Id is read; any further rows are ignored.
        /// </summary>
        public int Id { get; set; }
        public bool Enabled { get; set; }
        public string BaseUrl { get; set; }
        public string ApiKey { get; set; }

        /// <summary>
        /// Wysyłaj od razu do KSeF.
        /// </summary>
        public bool SendToKsef { get; set; }
    }
}
