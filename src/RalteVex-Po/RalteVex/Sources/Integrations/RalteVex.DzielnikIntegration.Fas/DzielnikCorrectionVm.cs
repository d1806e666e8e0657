/*
 * Read-only view of a stored correction. The record constructor copies every field shown here and
 * leaves out both Dzielnik invoice GUIDs, so callers see numbers, totals and the KSeF outcome but
 * not the remote keys. The parameterless constructor keeps the defaults: empty strings for the
 * numbers and reason, and null for the KSeF fields.
 */
using System;

namespace RalteVex.DzielnikIntegration.Fas
{
    /// <summary>
    /// ViewModel korekty faktury.
    /// </summary>
    public class DzielnikCorrectionVm
    {
        public DzielnikCorrectionVm()
        {
        }

        /// <summary>
        /// Used after a create and by the invoice listing. It reads each property in turn, so a
        /// null record throws at the first access.
        /// </summary>
        public DzielnikCorrectionVm(DzielnikCorrectionRecord record)
        {
            Id = record.Id;
            PaymentSessionGuid = record.PaymentSessionGuid;
            CorrectedInvoiceNumber = record.CorrectedInvoiceNumber;
            InvoiceNumber = record.InvoiceNumber;
            GrossTotal = record.GrossTotal;
            Reason = record.Reason;
            ExternalReference = record.ExternalReference;
            KsefNumber = record.KsefNumber;
            KsefError = record.KsefError;
            Created = record.Created;
        }

        public int Id { get; set; }
        public Guid PaymentSessionGuid { get; set; }
        public string CorrectedInvoiceNumber { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public decimal GrossTotal { get; set; }
        public string Reason { get; set; } = "";
        public string ExternalReference { get; set; }
        public string KsefNumber { get; set; }
        public string KsefError { get; set; }
        public DateTime Created { get; set; }
    }
}
