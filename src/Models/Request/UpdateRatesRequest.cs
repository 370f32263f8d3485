/*
 * Carries only a date, as text, for a rate update request.
 */
namespace DairyPro.API.Models.Request
{
    public class UpdateRatesRequest
    {
        public string Date { get; set; } = string.Empty;
    }
}
