using RalteVex.DzielnikIntegration.Entities;

namespace RalteVex.DzielnikIntegration.Services
{
    /// <summary>
    /// A null result makes the correction service refuse with a "wyłączona" message.
    /// </summary>
    public interface IDzielnikIntegrationSettingsService
    {
        /// <summary>
        /// Ustawienia, gdy integracja jest włączona i ma adres oraz klucz API, w przeciwnym razie null.
        /// </summary>
        DzielnikIntegrationSettings GetEnabledSettingsOrNull();
    }
}
