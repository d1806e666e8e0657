using System;
using System.Collections.Generic;

namespace RalteVex.DzielnikIntegration.Services
{
    /// <summary>
    /// Korekta faktury wysyłana do Dzielnika.
    /// </summary>
    public class DzielnikApiCorrectionRequest
    {
        public string Reason { get; set; } = "";
        public DateTime IssueDate { get; set; }

        /// <summary>
        /// Pozycje faktury po korekcie.
        /// </summary>
        public List<DzielnikApiInvoiceLine> Lines { get; set; } = new();

        public string Notes { get; set; }
    }
}
