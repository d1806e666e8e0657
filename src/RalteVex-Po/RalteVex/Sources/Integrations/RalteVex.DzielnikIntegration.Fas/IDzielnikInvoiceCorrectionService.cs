/*
 * Contract for issuing corrections in dzielnik.com: create one for a payment session's invoice,
 * send a saved correction to KSeF by id, and list invoices with their corrections.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RalteVex.DzielnikIntegration.Fas
{
    /// <summary>
    /// Wystawianie korekt faktur w dzielnik.com.
    /// </summary>
    public interface IDzielnikInvoiceCorrectionService
    {
        Task<DzielnikCorrectionVm> CreateCorrectionAsync(DzielnikCorrectionIm correctionIm, CancellationToken ct = default);

        Task<DzielnikCorrectionVm> SendCorrectionToKsefAsync(int correctionId, CancellationToken ct = default);

        Task<List<DzielnikPaymentInvoiceVm>> GetInvoicesAsync(IReadOnlyCollection<Guid> paymentSessionGuids, CancellationToken ct = default);
    }
}
