namespace RalteVex.DzielnikIntegration.Services
{
    /// <summary>
    /// Pozycja faktury - z niej Dzielnik liczy wartość brutto.
    /// </summary>
    public class DzielnikApiInvoiceLine
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Decimal and not rounded here, so 4.333 is sent as it is.
        /// </summary>
        public decimal Quantity { get; set; }
        public decimal UnitGrossPrice { get; set; }
    }
}
