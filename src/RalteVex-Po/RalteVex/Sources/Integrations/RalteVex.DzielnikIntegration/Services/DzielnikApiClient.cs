/*
 * Sends both Dzielnik calls as POSTs to {base}/api/invoices/{guid}/{action} with the key in
 * X-Api-Key. Any non-success reply becomes a DzielnikApiException carrying the reply body as its
 * message and the HTTP status.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalteVex.DzielnikIntegration.Services
{
    /// <summary>
    /// Klient API dzielnik.com (JSON po HTTP, klucz API w nagłówku X-Api-Key).
    /// </summary>
    public class DzielnikApiClient : IDzielnikApiClient
    {
        /// <summary>
        /// The client is supplied by the caller and never disposed here.
        /// </summary>
        private readonly HttpClient _httpClient;

        public DzielnikApiClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<DzielnikApiSalesInvoice> CreateCorrectionAsync(string baseUrl, string apiKey, string invoiceGuid, DzielnikApiCorrectionRequest request, CancellationToken ct = default)
        {
            return PostAsync<DzielnikApiSalesInvoice>(baseUrl, apiKey, invoiceGuid, "corrections", JsonContent.Create(request), ct);
        }

        public Task<DzielnikApiKsefResponse> SendInvoiceToKsefAsync(string baseUrl, string apiKey, string invoiceGuid, CancellationToken ct = default)
        {
            // The KSeF send has no request body, only the invoice guid in the path.
            return PostAsync<DzielnikApiKsefResponse>(baseUrl, apiKey, invoiceGuid, "ksef", null, ct);
        }

        private async Task<T> PostAsync<T>(string baseUrl, string apiKey, string invoiceGuid, string action, HttpContent content, CancellationToken ct)
        {
            using var message = new HttpRequestMessage(HttpMethod.Post,
                $"{baseUrl.TrimEnd('/')}/api/invoices/{Uri.EscapeDataString(invoiceGuid)}/{action}")
            {
                Content = content
            };
            message.Headers.Add("X-Api-Key", apiKey);

            using var response = await _httpClient.SendAsync(message, ct);
            if (!response.IsSuccessStatusCode)
            {
                // Dzielnik's error text is read before the response is disposed and becomes the
                // exception message.
                throw new DzielnikApiException(await response.Content.ReadAsStringAsync(ct), (int)response.StatusCode);
            }
            return await response.Content.ReadFromJsonAsync<T>(ct);
        }
    }
}
