/*
 * Envelope returned by the settings endpoint; ApiClient reads only RawData, which carries the dish
 * list as serialized JSON text.
 */
using Newtonsoft.Json;

namespace Get.Plugin.AutoAddingPackaging.Dtos
{
    public class SettingsResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }
    
        [JsonProperty("org")]
        public string OrgId { get; set; }
    
        [JsonProperty("data_type")]
        public string DataType { get; set; }
    
        [JsonProperty("raw_data")]
        public string RawData { get; set; }
    }
}
