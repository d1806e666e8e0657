// Zastępstwo dzielnik.com do testów i przykładu: odpowiada na dwa wywołania DzielnikApiClient
// (korekta faktury, wysyłka do KSeF) na podstawie tego, co dostanie. Klucz API, który przyjmuje,
// podaje się w konfiguracji jako ApiKey.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.CreateBuilder(args).Build();
var correctionCount = 0;

app.Use(async (context, next) =>
{
    var apiKey = app.Configuration["ApiKey"];
    if (string.IsNullOrEmpty(apiKey) || context.Request.Headers["X-Api-Key"] != apiKey)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsync("Nieprawidłowy klucz API.");
        return;
    }
    await next(context);
});

app.MapPost("/api/invoices/{guid}/corrections", (string guid, CorrectionRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Reason))
    {
        return Results.Text("Korekta wymaga przyczyny.", statusCode: StatusCodes.Status422UnprocessableEntity);
    }
    if (request.Lines == null || request.Lines.Count == 0)
    {
        return Results.Text("Korekta wymaga co najmniej jednej pozycji.", statusCode: StatusCodes.Status422UnprocessableEntity);
    }
    return Results.Ok(new
    {
        Guid = Guid.NewGuid().ToString(),
        Number = $"KOR/{Interlocked.Increment(ref correctionCount)}/{request.IssueDate:yyyy}",
        GrossTotal = Math.Round(request.Lines.Sum(x => x.Quantity * x.UnitGrossPrice), 2, MidpointRounding.AwayFromZero)
    });
});

app.MapPost("/api/invoices/{guid}/ksef", (string guid) => Results.Ok(new
{
    Status = "accepted",
    KsefNumber = $"KSEF-{DateTime.Today:yyyyMMdd}-{guid.ToUpperInvariant()}"
}));

app.Run();

record CorrectionRequest(string Reason, DateTime IssueDate, List<Line> Lines);

record Line(decimal Quantity, decimal UnitGrossPrice);
