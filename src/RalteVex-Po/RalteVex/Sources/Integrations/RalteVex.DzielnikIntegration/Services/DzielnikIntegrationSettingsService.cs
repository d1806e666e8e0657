/*
 * Reads the Dzielnik settings through any DbContext and returns them only when the integration is
 * usable.
 */
using System.Linq;
using RalteVex.DzielnikIntegration.Entities;
using Microsoft.EntityFrameworkCore;

namespace RalteVex.DzielnikIntegration.Services
{
    /// <summary>
    /// Odczyt ustawień integracji z dzielnik.com z bazy.
    /// </summary>
    public class DzielnikIntegrationSettingsService<TContext> : IDzielnikIntegrationSettingsService
        where TContext : DbContext
    {
        private readonly TContext _context;

        public DzielnikIntegrationSettingsService(TContext context)
        {
            _context = context;
        }

        public DzielnikIntegrationSettings GetEnabledSettingsOrNull()
        {
            // Only the row with the lowest Id counts; any later rows are ignored.
            var settings = _context.Set<DzielnikIntegrationSettings>().OrderBy(x => x.Id).FirstOrDefault();
            // Disabled settings and those missing a URL or key both give null, so callers cannot
            // tell "off" from "incomplete".
            if (settings == null || !settings.Enabled
                || string.IsNullOrWhiteSpace(settings.BaseUrl) || string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                return null;
            }
            return settings;
        }
    }
}
