/*
 * One stored center setting as a key with a nullable value, the read-side counterpart of
 * UpdateSettingRequest.
 */
namespace DairyPro.API.Models.Response
{
    public class CenterSettingRow
    {
        public string  SettingKey   { get; set; } = "";
        public string? SettingValue { get; set; }
    }
}
