using System;

namespace RalteVex.DzielnikIntegration.Fas
{
    /// <summary>
    /// Faktura wystawiona w Dzielniku dla sesji płatności.
    /// </summary>
    public class DzielnikInvoiceRecord
    {
        public int Id { get; set; }

        /// <summary>
        /// Klucz do sesji płatności.
        /// </summary>
        public Guid PaymentSessionGuid { get; set; }

        /// <summary>
        /// Corrections point back to the invoice through this value in
        /// CorrectedDzielnikInvoiceGuid.
        /// </summary>
        public string DzielnikInvoiceGuid { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";

        /// <summary>
        /// Wartość brutto faktury — suma z Dzielnika (zawiera VAT).
        /// </summary>
        public decimal GrossTotal { get; set; }

        /// <summary>
        /// Empty until the invoice is in KSeF. The correction service fills it when it sends the
        /// invoice before correcting it.
        /// </summary>
        public string KsefNumber { get; set; }
        public DateTime Created { get; set; }
    }
}
