namespace RalteVex.DzielnikIntegration.Services
{
    /// <summary>
    /// Odpowiedź Dzielnika na wysyłkę faktury do KSeF.
    /// </summary>
    public class DzielnikApiKsefResponse
    {
        public string Status { get; set; }
        public string KsefNumber { get; set; }
        public string KsefError { get; set; }
    }
}
