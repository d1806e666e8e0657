/*
 * Tests the correction service against the stub Dzielnik app hosted in-process by
 * WebApplicationFactory, so DzielnikApiClient's real HTTP code runs. xUnit builds a new instance
 * per test, which gives each test its own in-memory SQLite database, while the factory is shared
 * across the class. Refusals are checked as FasApiErrorException with status 400 and a message
 * fragment, and the tests also check that no correction row was saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RalteVex.DzielnikIntegration.Entities;
using RalteVex.DzielnikIntegration.Services;
using RalteVex.RestfulApiControllers.Exceptions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace RalteVex.DzielnikIntegration.Fas.Tests
{
    /// <summary>
    /// Serwis korekt tak, jak łączy go program: własny DbContext na SQLite w pamięci,
    /// prawdziwy DzielnikApiClient i zastępstwo dzielnik.com ze stubs/Dzielnik.
    /// </summary>
    public class DzielnikInvoiceCorrectionServiceTests : IClassFixture<WebApplicationFactory<Program>>, IDisposable
    {
        /// <summary>
        /// The key the stub accepts. CreateService sends it by default; any other key gets the
        /// stub's 401.
        /// </summary>
        private const string ApiKey = "klucz-testowy";

        private readonly WebApplicationFactory<Program> _dzielnik;
        /// <summary>
        /// Held open until Dispose so the in-memory database survives between the context's
        /// operations.
        /// </summary>
        private readonly SqliteConnection _connection = new("DataSource=:memory:");
        private readonly TestDbContext _context;

        public DzielnikInvoiceCorrectionServiceTests(WebApplicationFactory<Program> dzielnik)
        {
            // A derived factory whose configuration sets ApiKey, which the stub reads on every
            // request.
            _dzielnik = dzielnik.WithWebHostBuilder(x => x.UseSetting("ApiKey", ApiKey));
            _connection.Open();
            _context = new TestDbContext(new DbContextOptionsBuilder<TestDbContext>().UseSqlite(_connection).Options);
            _context.Database.EnsureCreated();
        }

        public void Dispose()
        {
            _context.Dispose();
            _connection.Dispose();
        }

        [Fact]
        public async Task CreateCorrection_SendsInvoiceToKsefFirst_ThenSavesAndSendsCorrection()
        {
            // With SendToKsef on and an invoice lacking a KSeF number, the invoice is expected to
            // be sent to KSeF first, and the correction after it.
            var service = CreateService(sendToKsef: true);
            var invoice = AddInvoice(ksefNumber: null);
            // A 300-character reason checks that only the first 256 characters are stored.
            var reason = new string('r', 300);

            var vm = await service.CreateCorrectionAsync(Correction(invoice, reason));

            Assert.StartsWith("KSEF-", _context.Invoices.Single().KsefNumber);
            var record = _context.Corrections.Single();
            Assert.Equal(vm.Id, record.Id);
            Assert.StartsWith("KOR/", record.InvoiceNumber);
            Assert.True(Guid.TryParse(record.DzielnikInvoiceGuid, out _));
            Assert.Equal(invoice.InvoiceNumber, record.CorrectedInvoiceNumber);
            // 3 × 4.333 + 1 × 11.69 = 24.689, which the stub rounds away from zero to two places,
            // giving 24.69.
            Assert.Equal(24.69m, record.GrossTotal);
            Assert.Equal(reason.Substring(0, 256), record.Reason);
            Assert.StartsWith("KSEF-", record.KsefNumber);
            Assert.Null(record.KsefError);
        }

        [Fact]
        public async Task CreateCorrection_RefusesWithoutReasonInvoiceOrKsefAndASecondCorrection()
        {
            var service = CreateService(sendToKsef: false);
            var notInKsef = AddInvoice(ksefNumber: null);
            var inKsef = AddInvoice(ksefNumber: "KSEF-1");
            // Never added to the context, so its payment session has no invoice.
            var noInvoice = new DzielnikInvoiceRecord { PaymentSessionGuid = Guid.NewGuid() };

            // The checks run in order: blank reason, session without an invoice, then an invoice
            // not yet in KSeF while SendToKsef is off.
            await AssertRefusedAsync(service, Correction(inKsef, " "), "przyczynę");
            await AssertRefusedAsync(service, Correction(noInvoice), "nie ma faktury");
            await AssertRefusedAsync(service, Correction(notInKsef), "nie jest jeszcze w KSeF");

            // The first correction succeeds; a second one for the same invoice is refused and
            // leaves exactly one row.
            await service.CreateCorrectionAsync(Correction(inKsef));
            var error = await Assert.ThrowsAsync<FasApiErrorException>(() => service.CreateCorrectionAsync(Correction(inKsef)));
            Assert.Equal(400, error.StatusCode);
            Assert.Contains("ma już korektę", error.Message);
            Assert.Single(_context.Corrections);
        }

        [Fact]
        public async Task CreateCorrection_RefusesWhenIntegrationIsDisabled()
        {
            // Disabled settings make the settings service return null, which the service reports
            // as "wyłączona".
            var service = CreateService(sendToKsef: false, enabled: false);

            await AssertRefusedAsync(service, Correction(AddInvoice("KSEF-1")), "wyłączona");
        }

        /// <summary>
        /// A wrong key (stub answers 401) and an empty line list (stub answers 422) are both
        /// expected back as 400, with the stub's message after a prefix naming the invoice. The
        /// invoice is FV/1 because the database is new for each test.
        /// </summary>
        [Theory]
        [InlineData("zly-klucz", 2, "Nieprawidłowy klucz API.")]
        [InlineData(ApiKey, 0, "Korekta wymaga co najmniej jednej pozycji.")]
        public async Task CreateCorrection_PassesDzielnikRefusalOn(string apiKey, int lineCount, string message)
        {
            var service = CreateService(sendToKsef: false, apiKey: apiKey);
            var correction = Correction(AddInvoice("KSEF-1"));
            // Take(2) keeps both lines, while Take(0) sends an empty list.
            correction.LinesAfterCorrection = correction.LinesAfterCorrection.Take(lineCount).ToList();

            await AssertRefusedAsync(service, correction, "Dzielnik odrzucił korektę faktury FV/1: " + message);
        }

        [Fact]
        public async Task SendCorrectionToKsef_SendsCorrectionMadeWithoutKsef()
        {
            var service = CreateService(sendToKsef: false);
            var created = await service.CreateCorrectionAsync(Correction(AddInvoice("KSEF-1")));
            Assert.Null(created.KsefNumber);

            var sent = await service.SendCorrectionToKsefAsync(created.Id);

            Assert.StartsWith("KSEF-", sent.KsefNumber);
            Assert.Equal(sent.KsefNumber, _context.Corrections.Single().KsefNumber);
            // No correction has the next id, so this is expected to fail with 404.
            var error = await Assert.ThrowsAsync<FasApiErrorException>(() => service.SendCorrectionToKsefAsync(created.Id + 1));
            Assert.Equal(404, error.StatusCode);
        }

        [Fact]
        public async Task GetInvoices_ListsEachInvoiceWithOnlyItsOwnCorrections()
        {
            var service = CreateService(sendToKsef: false);
            var first = AddInvoice("KSEF-1");
            var second = AddInvoice("KSEF-2");
            var firstCorrection = await service.CreateCorrectionAsync(Correction(first));
            var secondCorrection = await service.CreateCorrectionAsync(Correction(second));

            var invoices = await service.GetInvoicesAsync(new[] { first.PaymentSessionGuid, second.PaymentSessionGuid });

            Assert.Equal(2, invoices.Count);
            // Each invoice must carry only the correction made for it, not its neighbour's.
            Assert.Equal(firstCorrection.InvoiceNumber, invoices.Single(x => x.InvoiceNumber == first.InvoiceNumber).Corrections.Single().InvoiceNumber);
            Assert.Equal(secondCorrection.InvoiceNumber, invoices.Single(x => x.InvoiceNumber == second.InvoiceNumber).Corrections.Single().InvoiceNumber);
            // An empty list of sessions gives an empty result.
            Assert.Empty(await service.GetInvoicesAsync(Array.Empty<Guid>()));
        }

        /// <summary>
        /// Adds a settings row on each call, and the settings service uses the lowest Id; every
        /// test calls this once. The base URL matches the factory client's default base address.
        /// </summary>
        private DzielnikInvoiceCorrectionService<TestDbContext> CreateService(bool sendToKsef, bool enabled = true, string apiKey = ApiKey)
        {
            _context.Add(new DzielnikIntegrationSettings { Enabled = enabled, BaseUrl = "http://localhost", ApiKey = apiKey, SendToKsef = sendToKsef });
            _context.SaveChanges();
            return new DzielnikInvoiceCorrectionService<TestDbContext>(
                _context,
                new DzielnikIntegrationSettingsService<TestDbContext>(_context),
                new DzielnikApiClient(_dzielnik.CreateClient()),
                NullLogger<DzielnikInvoiceCorrectionService<TestDbContext>>.Instance);
        }

        /// <summary>
        /// Numbers invoices FV/1, FV/2 and so on from the current count, and saves at once so that
        /// the service's queries find them.
        /// </summary>
        private DzielnikInvoiceRecord AddInvoice(string ksefNumber)
        {
            var invoice = new DzielnikInvoiceRecord
            {
                PaymentSessionGuid = Guid.NewGuid(),
                DzielnikInvoiceGuid = Guid.NewGuid().ToString(),
                InvoiceNumber = $"FV/{_context.Invoices.Count() + 1}",
                GrossTotal = 100m,
                KsefNumber = ksefNumber,
                Created = DateTime.Now
            };
            _context.Add(invoice);
            _context.SaveChanges();
            return invoice;
        }

        private static DzielnikCorrectionIm Correction(DzielnikInvoiceRecord invoice, string reason = "Zwrot części opłaty")
        {
            return new DzielnikCorrectionIm
            {
                PaymentSessionGuid = invoice.PaymentSessionGuid,
                Reason = reason,
                LinesAfterCorrection = new List<DzielnikApiInvoiceLine>
                {
                    new() { Name = "Opłata", Quantity = 3, UnitGrossPrice = 4.333m },
                    new() { Name = "Prowizja", Quantity = 1, UnitGrossPrice = 11.69m }
                }
            };
        }

        private async Task AssertRefusedAsync(DzielnikInvoiceCorrectionService<TestDbContext> service, DzielnikCorrectionIm correction, string message)
        {
            var error = await Assert.ThrowsAsync<FasApiErrorException>(() => service.CreateCorrectionAsync(correction));
            Assert.Equal(400, error.StatusCode);
            Assert.Contains(message, error.Message);
            // An empty table proves each refusal happened before anything was saved.
            Assert.Empty(_context.Corrections);
        }

        /// <summary>
        /// Registers the same three entity types as the example's context.
        /// </summary>
        public class TestDbContext : DbContext
        {
            public TestDbContext(DbContextOptions<TestDbContext> options)
                : base(options)
            {
            }

            public DbSet<DzielnikInvoiceRecord> Invoices { get; set; }
            public DbSet<DzielnikCorrectionRecord> Corrections { get; set; }
            public DbSet<DzielnikIntegrationSettings> Settings { get; set; }
        }
    }
}
