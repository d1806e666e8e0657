/*
 * Runs the correction service once against a Dzielnik address given on the command line. It builds
 * an in-memory SQLite database holding one settings row and one invoice that already has a KSeF
 * number, then wires the service to that context, a real HttpClient and console logging. It
 * creates a correction, sends it to KSeF and lists the invoice with its corrections. Main returns
 * 2 on wrong arguments, 1 when the service refuses, and 0 on success.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using RalteVex.DzielnikIntegration.Entities;
using RalteVex.DzielnikIntegration.Fas;
using RalteVex.DzielnikIntegration.Services;
using RalteVex.RestfulApiControllers.Exceptions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace DzielnikCorrection
{
    /// <summary>
    /// Przykład: robi część wywołującego (web API RalteVex) i uruchamia trzy zadania serwisu korekt.
    /// Argumenty: adres Dzielnika i klucz API.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Exactly two arguments, base URL then API key, are required; exit code 2 keeps a
            // usage error apart from a refusal (1).
            if (args.Length != 2)
            {
                Console.WriteLine("Użycie: DzielnikCorrection <adres Dzielnika> <klucz API>");
                return 2;
            }

            // An in-memory SQLite database exists only while a connection to it stays open, so the
            // connection is opened here and handed to the context. The tables made by
            // EnsureCreated then live for the whole run.
            using var connection = new SqliteConnection("DataSource=:memory:");
            connection.Open();
            using var context = new ExampleDbContext(new DbContextOptionsBuilder<ExampleDbContext>().UseSqlite(connection).Options);
            // The schema comes from the context's three DbSets; no migrations are used.
            context.Database.EnsureCreated();

            // Ustawienia z panelu i faktura płatności, już w KSeF - tak jak zapisałaby je reszta RalteVex.
            var paymentSessionGuid = Guid.NewGuid();
            // With SendToKsef false, the correction is created without a KSeF number, and the
            // explicit send further down gives it one.
            context.Add(new DzielnikIntegrationSettings { Enabled = true, BaseUrl = args[0], ApiKey = args[1], SendToKsef = false });
            // The invoice already has a KSeF number, because the tests show that a correction for
            // an invoice not yet in KSeF is refused when SendToKsef is off.
            context.Add(new DzielnikInvoiceRecord
            {
                PaymentSessionGuid = paymentSessionGuid,
                DzielnikInvoiceGuid = Guid.NewGuid().ToString(),
                InvoiceNumber = "FV/1/2026",
                GrossTotal = 150m,
                KsefNumber = "KSEF-20261201-FV1",
                Created = DateTime.Now
            });
            // Rows must be saved before the service runs, since its queries read the database and
            // not unsaved entities.
            context.SaveChanges();

            using var loggerFactory = LoggerFactory.Create(x => x.AddConsole());
            using var httpClient = new HttpClient();
            // The service and its settings service share one context, so both see the rows saved
            // above.
            var service = new DzielnikInvoiceCorrectionService<ExampleDbContext>(
                context,
                new DzielnikIntegrationSettingsService<ExampleDbContext>(context),
                new DzielnikApiClient(httpClient),
                loggerFactory.CreateLogger<DzielnikInvoiceCorrectionService<ExampleDbContext>>());

            try
            {
                // Dzielnik computes the gross total from these lines: 1 × 100 + 2 × 12.30 =
                // 124.60.
                var correction = await service.CreateCorrectionAsync(new DzielnikCorrectionIm
                {
                    PaymentSessionGuid = paymentSessionGuid,
                    Reason = "Zwrot części opłaty",
                    LinesAfterCorrection = new List<DzielnikApiInvoiceLine>
                    {
                        new() { Name = "Opłata", Quantity = 1, UnitGrossPrice = 100m },
                        new() { Name = "Prowizja", Quantity = 2, UnitGrossPrice = 12.30m }
                    }
                });
                // The KSeF number is still null here because SendToKsef is off, hence the "-".
                Console.WriteLine($"Korekta {correction.InvoiceNumber}: {correction.GrossTotal:0.00} brutto, KSeF: {correction.KsefNumber ?? "-"}");

                correction = await service.SendCorrectionToKsefAsync(correction.Id);
                Console.WriteLine($"Korekta {correction.InvoiceNumber} wysłana do KSeF: {correction.KsefNumber}");

                foreach (var invoice in await service.GetInvoicesAsync(new[] { paymentSessionGuid }))
                {
                    Console.WriteLine($"Faktura {invoice.InvoiceNumber}: {invoice.GrossTotal:0.00} brutto, KSeF: {invoice.KsefNumber}");
                    foreach (var invoiceCorrection in invoice.Corrections)
                    {
                        Console.WriteLine($"  korekta {invoiceCorrection.InvoiceNumber}: {invoiceCorrection.GrossTotal:0.00} brutto, KSeF: {invoiceCorrection.KsefNumber}");
                    }
                }
                return 0;
            }
            catch (FasApiErrorException ex)
            {
                // Refusals from the service arrive as FasApiErrorException; any other exception
                // type is not caught and escapes Main.
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }

    /// <summary>
    /// The caller's own context. The three DbSets register the entity types that the generic
    /// service and settings service query through it.
    /// </summary>
    public class ExampleDbContext : DbContext
    {
        public ExampleDbContext(DbContextOptions<ExampleDbContext> options)
            : base(options)
        {
        }

        public DbSet<DzielnikInvoiceRecord> Invoices { get; set; }
        public DbSet<DzielnikCorrectionRecord> Corrections { get; set; }
        public DbSet<DzielnikIntegrationSettings> Settings { get; set; }
    }
}
