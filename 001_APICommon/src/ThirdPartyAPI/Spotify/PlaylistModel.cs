using Newtonsoft.Json;

namespace APICommon.ThirdPartyAPI.Spotify
{
    /// <summary>
    /// Settings of a playlist to create; serialised as the JSON body of the create-playlist
    /// request, so the property names are the service's field names.
    /// </summary>
    public class PlaylistModel
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("public")]
        public bool IsPublic { get; set; }

        [JsonProperty("collaborative")]
        public bool IsCollaborative { get; set; }
    }
}
