using System;
using System.Collections.Generic;

namespace RalteVex.DzielnikIntegration.Fas
{
    /// <summary>
    /// Faktura wystawiona do płatności, z jej korektami - tak by kartka płatności
    /// widziała korekty razem z pierwotną fakturą, bez drugiego zapytania.
    /// </summary>
    public class DzielnikPaymentInvoiceVm
    {
        public Guid PaymentSessionGuid { get; set; }
        public string InvoiceNumber { get; set; } = "";
        public decimal GrossTotal { get; set; }
        public string KsefNumber { get; set; }
        public DateTime Created { get; set; }
        /// <summary>
        /// Filled by GetInvoicesAsync with this invoice's corrections, oldest first. It is an empty
        /// list when there are none.
        /// </summary>
        public List<DzielnikCorrectionVm> Corrections { get; set; } = new();
    }
}
