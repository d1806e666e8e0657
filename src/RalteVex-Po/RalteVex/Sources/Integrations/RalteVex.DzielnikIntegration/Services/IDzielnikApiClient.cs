using System.Threading;
using System.Threading.Tasks;

namespace RalteVex.DzielnikIntegration.Services
{
    /// <summary>
    /// API dzielnik.com. Odpowiedź inna niż sukces kończy się <see cref="DzielnikApiException"/>.
    /// </summary>
    public interface IDzielnikApiClient
    {
        /// <summary>
        /// baseUrl and apiKey come with each call, so one client serves whatever settings are
        /// current.
        /// </summary>
        Task<DzielnikApiSalesInvoice> CreateCorrectionAsync(string baseUrl, string apiKey, string invoiceGuid, DzielnikApiCorrectionRequest request, CancellationToken ct = default);

        Task<DzielnikApiKsefResponse> SendInvoiceToKsefAsync(string baseUrl, string apiKey, string invoiceGuid, CancellationToken ct = default);
    }
}
