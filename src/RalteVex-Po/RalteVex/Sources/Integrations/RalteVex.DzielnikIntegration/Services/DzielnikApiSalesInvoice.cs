namespace RalteVex.DzielnikIntegration.Services
{
    /// <summary>
    /// Faktura sprzedaży wystawiona w Dzielniku.
    /// </summary>
    public class DzielnikApiSalesInvoice
    {
        /// <summary>
        /// Kept as text, in the form the client puts into request paths.
        /// </summary>
        public string Guid { get; set; } = "";
        public string Number { get; set; } = "";
        public decimal GrossTotal { get; set; }
    }
}
