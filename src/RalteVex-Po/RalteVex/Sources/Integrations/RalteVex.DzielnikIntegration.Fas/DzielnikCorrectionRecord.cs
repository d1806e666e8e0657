using System;

namespace RalteVex.DzielnikIntegration.Fas
{
    /// <summary>
    /// Korekta faktury wystawiona w Dzielniku.
    /// </summary>
    public class DzielnikCorrectionRecord
    {
        /// <summary>
        /// Key of the correction row. SendCorrectionToKsefAsync looks the correction up by this
        /// value.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Klucz do sesji płatności.
        /// </summary>
        public Guid PaymentSessionGuid { get; set; }

        /// <summary>
        /// GUID korygowanej faktury w Dzielniku.
        /// </summary>
        public string CorrectedDzielnikInvoiceGuid { get; set; } = "";

        /// <summary>
        /// Numer korygowanej faktury VAT - do korekty wymagane jest odwołanie do faktury
        /// pierwotnej, takiej która jest już wystawiona i w KSeF.
        /// </summary>
        public string CorrectedInvoiceNumber { get; set; } = "";

        /// <summary>
        /// GUID of the correction document itself, not of the corrected invoice. This is the
        /// document sent to KSeF.
        /// </summary>
        public string DzielnikInvoiceGuid { get; set; } = "";

        /// <summary>
        /// Numer korekty w Dzielniku.
        /// </summary>
        public string InvoiceNumber { get; set; } = "";

        /// <summary>
        /// Przyczyna korekty - obowiązkowa, bez niej korekta jest nieważna.
        /// </summary>
        public string Reason { get; set; } = "";

        public decimal GrossTotal { get; set; }

        public string ExternalReference { get; set; }
        public string KsefNumber { get; set; }
        /// <summary>
        /// Filled only while KsefNumber is empty. A later successful send clears it.
        /// </summary>
        public string KsefError { get; set; }
        public DateTime Created { get; set; }
    }
}
