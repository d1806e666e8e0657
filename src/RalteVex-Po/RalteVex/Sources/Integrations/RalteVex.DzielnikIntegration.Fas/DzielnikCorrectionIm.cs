using System;
using System.Collections.Generic;
using RalteVex.DzielnikIntegration.Services;

namespace RalteVex.DzielnikIntegration.Fas
{
    /// <summary>
    /// Dane do wystawienia korekty faktury.
    /// </summary>
    public class DzielnikCorrectionIm
    {
        /// <summary>
        /// Klucz do sesji płatności - po nim szukana faktura, którą korygujemy.
        /// </summary>
        public Guid PaymentSessionGuid { get; set; }

        /// <summary>
        /// Zawsze podany - Dzielnik nie wystawia korekty bez przyczyny (FasApiErrorException).
        /// </summary>
        public string Reason { get; set; } = "";

        /// <summary>
        /// Pozycje faktury po korekcie.
        /// </summary>
        public List<DzielnikApiInvoiceLine> LinesAfterCorrection { get; set; } = new();

        /// <summary>
        /// Wewnętrzny odnośnik na fakturze korekcyjnej.
        /// </summary>
        public string ExternalReference { get; set; }

        /// <summary>
        /// Uwagi do korekty.
        /// </summary>
        public string Notes { get; set; }
    }
}
