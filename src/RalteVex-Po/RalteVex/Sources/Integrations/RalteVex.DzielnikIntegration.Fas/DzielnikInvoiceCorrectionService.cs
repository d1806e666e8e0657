/*
 * Issues corrections of payment invoices through the Dzielnik API and keeps a record of each one
 * in the injected DbContext. CreateCorrectionAsync checks the reason and finds the session's
 * invoice. It refuses a second correction and makes sure the invoice is in KSeF, trying to send it
 * there if needed. It then creates the correction remotely, saves it, and can also send it to
 * KSeF. SendCorrectionToKsefAsync retries the KSeF step for a saved correction, and
 * GetInvoicesAsync lists invoices with their corrections. Both write paths need enabled settings.
 * API rejections of the correction become FasApiErrorException, while KSeF failures are logged and
 * stored instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalteVex.DzielnikIntegration.Entities;
using RalteVex.DzielnikIntegration.Services;
using RalteVex.RestfulApiControllers.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace RalteVex.DzielnikIntegration.Fas
{
    /// <summary>
    /// Wystawianie korekt faktur w dzielnik.com.
    /// </summary>
    public class DzielnikInvoiceCorrectionService<TContext> : IDzielnikInvoiceCorrectionService
        where TContext : DbContext
    {
        /// <summary>
        /// Applied after trimming, so a 300-character reason is stored and sent as its first 256
        /// characters.
        /// </summary>
        private const int MaxReasonLength = 256;

        /// <summary>
        /// Entities read from this context without AsNoTracking stay tracked. Because of that, the
        /// SaveChangesAsync calls in the helpers also persist changes made to those loaded records.
        /// </summary>
        private readonly TContext _context;
        private readonly IDzielnikIntegrationSettingsService _settingsService;
        private readonly IDzielnikApiClient _dzielnikApiClient;
        private readonly ILogger<DzielnikInvoiceCorrectionService<TContext>> _logger;

        public DzielnikInvoiceCorrectionService(
            TContext context,
            IDzielnikIntegrationSettingsService settingsService,
            IDzielnikApiClient dzielnikApiClient,
            ILogger<DzielnikInvoiceCorrectionService<TContext>> logger)
        {
            _context = context;
            _settingsService = settingsService;
            _dzielnikApiClient = dzielnikApiClient;
            _logger = logger;
        }

        public async Task<DzielnikCorrectionVm> CreateCorrectionAsync(DzielnikCorrectionIm correctionIm, CancellationToken ct = default)
        {
            // Done first, so a disabled integration fails with 400 before any database query.
            var settings = RequireSettings();

            // Trimming first means a reason made only of whitespace counts as missing, and a null
            // reason stays null and is rejected below.
            var reason = correctionIm.Reason?.Trim();
            if (string.IsNullOrEmpty(reason))
            {
                throw new FasApiErrorException("Podaj przyczynę korekty - bez niej korekta jest nieważna.", 400);
            }
            if (reason.Length > MaxReasonLength)
            {
                reason = reason.Substring(0, MaxReasonLength);
            }

            // Takes the first invoice stored for the session. With none, the request ends with
            // 400.
            var invoice = await _context.Set<DzielnikInvoiceRecord>()
                .FirstOrDefaultAsync(x => x.PaymentSessionGuid == correctionIm.PaymentSessionGuid, ct)
                ?? throw new FasApiErrorException("Ta płatność nie ma faktury w Dzielniku - nie ma czego korygować.", 400);

            // Dzielnik wystawia co najwyżej jedną korektę z integracji - kolejną trzeba
            // wystawić ręcznie w panelu, więc blokujemy od razu z jasnym komunikatem.
            var alreadyCorrected = await _context.Set<DzielnikCorrectionRecord>()
                .FirstOrDefaultAsync(x => x.CorrectedDzielnikInvoiceGuid == invoice.DzielnikInvoiceGuid, ct);
            // The check matches on the corrected invoice's Dzielnik GUID, so any earlier
            // correction of this invoice blocks the new one.
            if (alreadyCorrected != null)
            {
                throw new FasApiErrorException(
                    $"Faktura {invoice.InvoiceNumber} ma już korektę {alreadyCorrected.InvoiceNumber}. Dzielnik nie wystawia " +
                    "kolejnej korekty z integracji - zrób ją ręcznie w Dzielniku.",
                    400);
            }

            // Dzielnik koryguje tylko faktury, które są już w KSeF - najpierw próbujemy ją dosłać.
            if (string.IsNullOrWhiteSpace(invoice.KsefNumber))
            {
                // The helper does nothing when SendToKsef is off and never throws on API errors,
                // so the result has to be checked again below.
                await TrySendInvoiceToKsefAsync(settings, invoice, ct);
            }

            // After the attempt, a blank number still means no KSeF entry. The hint in the message
            // depends on whether automatic KSeF sending is on.
            if (string.IsNullOrWhiteSpace(invoice.KsefNumber))
            {
                throw new FasApiErrorException(
                    $"Faktura {invoice.InvoiceNumber} nie jest jeszcze w KSeF, a Dzielnik koryguje tylko takie. " +
                    (settings.SendToKsef
                        ? "Wysyłka do KSeF nie powiodła się - sprawdź fakturę w Dzielniku."
                        : "Włącz \"Wysyłaj od razu do KSeF\" albo wyślij ją z Dzielnika.") +
                    " Zwrot w Stripe można zrobić bez korekty i wystawić ją później.",
                    400);
            }

            // Non-blank Notes and ExternalReference are joined with ". ". For example, "Zwrot" and
            // "R-1" become "Zwrot. R-1". If both are blank the result is empty and is sent as
            // null.
            var notes = string.Join(". ", new[] { correctionIm.Notes, correctionIm.ExternalReference }
                .Where(x => !string.IsNullOrWhiteSpace(x)));

            DzielnikApiSalesInvoice created;
            try
            {
                created = await _dzielnikApiClient.CreateCorrectionAsync(
                    settings.BaseUrl,
                    settings.ApiKey,
                    invoice.DzielnikInvoiceGuid,
                    new DzielnikApiCorrectionRequest
                    {
                        Reason = reason,
                        IssueDate = DateTime.Today,
                        Lines = correctionIm.LinesAfterCorrection,
                        Notes = string.IsNullOrEmpty(notes) ? null : notes
                    },
                    ct);
            }
            catch (DzielnikApiException ex)
            {
                _logger.LogWarning(ex,
                    "Dzielnik odrzucił korektę faktury {Number} (sesja {SessionGuid}).",
                    invoice.InvoiceNumber, invoice.PaymentSessionGuid);
                // A Dzielnik status from 400 to 499 maps to 400 and any other status maps to 502.
                // For example, 422 gives 400 and 503 gives 502.
                throw new FasApiErrorException(
                    "Dzielnik odrzucił korektę faktury " + invoice.InvoiceNumber + ": " + ex.Message,
                    ex.StatusCode >= 400 && ex.StatusCode < 500 ? 400 : 502);
            }

            // Built from the API response. KsefNumber and KsefError stay null until the KSeF step
            // fills one of them.
            var record = new DzielnikCorrectionRecord
            {
                PaymentSessionGuid = invoice.PaymentSessionGuid,
                CorrectedDzielnikInvoiceGuid = invoice.DzielnikInvoiceGuid,
                CorrectedInvoiceNumber = invoice.InvoiceNumber,
                DzielnikInvoiceGuid = created.Guid,
                InvoiceNumber = created.Number,
                GrossTotal = created.GrossTotal,
                Reason = reason,
                ExternalReference = correctionIm.ExternalReference,
                Created = DateTime.Now
            };
            _context.Add(record);
            // Saved before the KSeF send, so the correction and its Id remain even if that step
            // fails, and SendCorrectionToKsefAsync can retry it later.
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "Dzielnik: korekta {Number} ({Gross}) do faktury {Original} (sesja {SessionGuid}).",
                record.InvoiceNumber, record.GrossTotal, invoice.InvoiceNumber, invoice.PaymentSessionGuid);

            // With sending off, the correction is returned without a KSeF number.
            if (settings.SendToKsef)
            {
                await SendRecordToKsefAsync(settings, record, ct);
            }

            // Reflects the state after the KSeF attempt, including any stored KsefError.
            return new DzielnikCorrectionVm(record);
        }

        /// <summary>
        /// Retries the KSeF step only while the correction has no KSeF number. Otherwise the record
        /// is returned unchanged. An unknown Id gives 404.
        /// </summary>
        public async Task<DzielnikCorrectionVm> SendCorrectionToKsefAsync(int correctionId, CancellationToken ct = default)
        {
            var settings = RequireSettings();

            var record = await _context.Set<DzielnikCorrectionRecord>()
                .FirstOrDefaultAsync(x => x.Id == correctionId, ct)
                ?? throw new FasApiErrorException("Nie znaleziono korekty.", 404);

            if (string.IsNullOrWhiteSpace(record.KsefNumber))
            {
                await SendRecordToKsefAsync(settings, record, ct);
            }

            return new DzielnikCorrectionVm(record);
        }

        /// <summary>
        /// Faktury wraz z ich korektami (z numerami KSeF) dla podanych płatności.
        /// </summary>
        public async Task<List<DzielnikPaymentInvoiceVm>> GetInvoicesAsync(IReadOnlyCollection<Guid> paymentSessionGuids, CancellationToken ct = default)
        {
            // An empty set returns at once, without querying.
            if (paymentSessionGuids.Count == 0)
            {
                return new List<DzielnikPaymentInvoiceVm>();
            }

            // Loads invoices and corrections in two untracked queries and joins them in memory by
            // Dzielnik invoice GUID.
            var invoices = await _context.Set<DzielnikInvoiceRecord>()
                .AsNoTracking()
                .Where(x => paymentSessionGuids.Contains(x.PaymentSessionGuid))
                .ToListAsync(ct);

            var corrections = await _context.Set<DzielnikCorrectionRecord>()
                .AsNoTracking()
                .Where(x => paymentSessionGuids.Contains(x.PaymentSessionGuid))
                .ToListAsync(ct);

            // An invoice with no corrections gets an empty list, and its corrections are sorted
            // oldest first. A correction whose invoice is not among the loaded ones is left out.
            return invoices.Select(x => new DzielnikPaymentInvoiceVm
            {
                PaymentSessionGuid = x.PaymentSessionGuid,
                InvoiceNumber = x.InvoiceNumber,
                GrossTotal = x.GrossTotal,
                KsefNumber = x.KsefNumber,
                Created = x.Created,
                Corrections = corrections
                    .Where(c => c.CorrectedDzielnikInvoiceGuid == x.DzielnikInvoiceGuid)
                    .OrderBy(c => c.Created)
                    .Select(c => new DzielnikCorrectionVm(c))
                    .ToList()
            }).ToList();
        }

        /// <summary>
        /// A null result from the settings service, meaning the integration is off, becomes a 400
        /// error.
        /// </summary>
        private DzielnikIntegrationSettings RequireSettings()
        {
            return _settingsService.GetEnabledSettingsOrNull()
                ?? throw new FasApiErrorException("Integracja z dzielnik.com jest wyłączona - korekty nie da się wystawić. Uzupełnij ustawienia w panelu.", 400);
        }

        /// <summary>
        /// Best-effort send. A response without a KSeF number leaves the invoice unchanged and
        /// saves nothing, and Dzielnik API errors are only logged.
        /// </summary>
        private async Task TrySendInvoiceToKsefAsync(DzielnikIntegrationSettings settings, DzielnikInvoiceRecord invoice, CancellationToken ct)
        {
            if (!settings.SendToKsef)
            {
                return;
            }
            try
            {
                var response = await _dzielnikApiClient.SendInvoiceToKsefAsync(settings.BaseUrl, settings.ApiKey, invoice.DzielnikInvoiceGuid, ct);
                if (string.IsNullOrWhiteSpace(response.KsefNumber))
                {
                    return;
                }
                // The invoice was loaded tracked, so this save writes the new number.
                invoice.KsefNumber = response.KsefNumber;
                await _context.SaveChangesAsync(ct);
            }
            catch (DzielnikApiException ex)
            {
                _logger.LogWarning(ex, "Dosyłka faktury {Number} do KSeF przed korektą nie powiodła się.", invoice.InvoiceNumber);
            }
        }

        /// <summary>
        /// Stores the outcome on the record. On a successful call it keeps either the KSeF number
        /// with no error or an error message with no number. On an API error it keeps the message
        /// and does not touch KsefNumber.
        /// </summary>
        private async Task SendRecordToKsefAsync(DzielnikIntegrationSettings settings, DzielnikCorrectionRecord record, CancellationToken ct)
        {
            try
            {
                var response = await _dzielnikApiClient.SendInvoiceToKsefAsync(settings.BaseUrl, settings.ApiKey, record.DzielnikInvoiceGuid, ct);
                record.KsefNumber = string.IsNullOrWhiteSpace(response.KsefNumber) ? null : response.KsefNumber;
                // When both the number and the error are blank, the message is built from
                // response.Status.
                record.KsefError = record.KsefNumber != null
                    ? null
                    : string.IsNullOrWhiteSpace(response.KsefError)
                        ? "KSeF nie przyjął korekty (status " + response.Status + ")."
                        : response.KsefError;
            }
            catch (DzielnikApiException ex)
            {
                _logger.LogWarning(ex, "Wysyłka korekty {Number} do KSeF nie powiodła się.", record.InvoiceNumber);
                record.KsefError = $"Wysyłka do KSeF: {ex.Message}";
            }

            // Runs on every outcome handled above, so a failure message is persisted as well as a
            // success.
            await _context.SaveChangesAsync(ct);
        }
    }
}
