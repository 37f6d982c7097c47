// Stand-in for the product's web API: the catalogue of invented tracks behind the charts, popular
// tracks and the one music store the stand-in serves as a JSON feed. Not the real service.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    /// <summary>
    /// One track of the catalogue data file.
    /// </summary>
    public class CatalogueTrack
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Mix { get; set; }
        public List<string> Artists { get; set; } = new List<string>();
        public List<string> Remixers { get; set; } = new List<string>();
        public string Label { get; set; }
        public string Release { get; set; }
        public string Genre { get; set; }
        public int DaysAgo { get; set; }
        public int Bpm { get; set; }
        public double Price { get; set; }
        public int Sales { get; set; }

        /// <summary>
        /// Release date, set from DaysAgo when the catalogue is loaded.
        /// </summary>
        [JsonIgnore]
        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// Title as the program shows it: "Name (Mix)".
        /// </summary>
        [JsonIgnore]
        public string FullTitle
        {
            get
            {
                return string.IsNullOrEmpty(Mix) ? Title : Title + " (" + Mix + ")";
            }
        }
    }

    /// <summary>
    /// A DJ chart: a name and the ids of its tracks in chart order.
    /// </summary>
    public class CatalogueChart
    {
        public string Name { get; set; }
        public List<string> Tracks { get; set; } = new List<string>();
    }

    /// <summary>
    /// The catalogue data file (catalogue.json beside this file, embedded in the assembly).
    /// </summary>
    public class Catalogue
    {
        public string StoreName { get; set; }
        public string Currency { get; set; }
        public string CurrencySymbol { get; set; }

        /// <summary>
        /// Genre name to the store's code for it.
        /// </summary>
        public Dictionary<string, string> Genres { get; set; } = new Dictionary<string, string>();
        public List<CatalogueTrack> Tracks { get; set; } = new List<CatalogueTrack>();
        public List<CatalogueChart> Charts { get; set; } = new List<CatalogueChart>();

        /// <summary>
        /// Loads the catalogue from a file, or from the embedded copy when path is null, and dates
        /// each track DaysAgo days before today.
        /// </summary>
        public static Catalogue Load(string path)
        {
            string json = path != null ? File.ReadAllText(path) : ReadEmbeddedFile("catalogue.json");
            var catalogue = JsonConvert.DeserializeObject<Catalogue>(json);
            foreach (var track in catalogue.Tracks)
            {
                track.ReleaseDate = DateTime.Today.AddDays(-track.DaysAgo);
            }
            return catalogue;
        }

        /// <summary>
        /// A data file built into the assembly (ApiServer.csproj's EmbeddedResource items).
        /// </summary>
        public static string ReadEmbeddedFile(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ApiServer." + name))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public CatalogueTrack FindTrack(string id)
        {
            return Tracks.FirstOrDefault(t => t.Id == id);
        }

        /// <summary>
        /// Genre names meant by a list of names or store codes (case ignored); empty or null means all.
        /// </summary>
        public HashSet<string> ResolveGenres(IEnumerable<string> namesOrCodes)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (namesOrCodes != null)
            {
                foreach (var raw in namesOrCodes)
                {
                    var value = (raw ?? "").Trim();
                    if (value.Length == 0 || value.StartsWith("__"))
                    {
                        continue;
                    }
                    var matched = false;
                    foreach (var genre in Genres)
                    {
                        // The program asks by its common genre name ("Drum and Bass" for the store's "Drum & Bass").
                        if (genre.Key.Equals(value, StringComparison.OrdinalIgnoreCase) || genre.Value.Equals(value, StringComparison.OrdinalIgnoreCase)
                            || genre.Key.Replace("&", "and").Equals(value, StringComparison.OrdinalIgnoreCase))
                        {
                            result.Add(genre.Key);
                            matched = true;
                        }
                    }
                    if (!matched)
                    {
                        // An unknown genre matches nothing rather than everything.
                        result.Add(value);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The track as the API client reads a DLL_Track (same property names), with its store
        /// price and source pointing at this server.
        /// </summary>
        public JObject ToApiTrack(CatalogueTrack track, string serverRoot)
        {
            return new JObject
            {
                ["Title"] = track.FullTitle,
                ["Artist"] = string.Join(", ", track.Artists),
                ["Remixer"] = string.Join(", ", track.Remixers),
                ["PublishingLabel"] = track.Label,
                ["FromReleaseTitle"] = track.Release,
                ["Genres"] = new JArray(track.Genre),
                ["Bpm"] = track.Bpm,
                ["ReleaseDate"] = track.ReleaseDate,
                ["PreviewURL"] = serverRoot + "store/preview/" + track.Id + ".wav",
                ["PreloadedPreviewURL"] = "",
                ["CoverURL"] = serverRoot + "store/cover/" + track.Id + ".png",
                ["Listened"] = false,
                ["Prices"] = new JArray(new JObject
                {
                    ["Source"] = StoreName,
                    ["Currency"] = Currency,
                    ["Price"] = track.Price,
                    ["Format"] = "320 MP3",
                    ["CatNumber"] = track.Id
                }),
                ["Sources"] = new JArray(new JObject
                {
                    ["Source"] = StoreName,
                    ["URL"] = serverRoot + "store/track/" + track.Id
                })
            };
        }

        /// <summary>
        /// The track as one item of the store's JSON feed (the shape the served datasource config reads).
        /// </summary>
        public JObject ToFeedItem(CatalogueTrack track, string serverRoot)
        {
            return new JObject
            {
                ["id"] = track.Id,
                ["name"] = track.Title,
                ["mix"] = track.Mix,
                ["artists"] = new JArray(track.Artists.Select(a => new JObject { ["name"] = a })),
                ["remixers"] = new JArray(track.Remixers.Select(r => new JObject { ["name"] = r })),
                ["label"] = new JObject { ["name"] = track.Label },
                ["release"] = new JObject { ["name"] = track.Release },
                ["genre"] = track.Genre,
                ["bpm"] = track.Bpm.ToString(CultureInfo.InvariantCulture),
                ["date"] = new JObject { ["published"] = track.ReleaseDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                ["price"] = new JObject { ["display"] = CurrencySymbol + track.Price.ToString("0.00", CultureInfo.InvariantCulture) },
                ["preview"] = new JObject { ["url"] = serverRoot + "store/preview/" + track.Id + ".wav" },
                ["images"] = new JObject { ["cover"] = serverRoot + "store/cover/" + track.Id + ".png" },
                ["url"] = serverRoot + "store/track/" + track.Id
            };
        }

        /// <summary>
        /// A short silent preview: 3 seconds of 8 kHz 16-bit mono PCM in a WAV file.
        /// </summary>
        public static byte[] CreateSilentWav()
        {
            const int sampleRate = 8000;
            const int seconds = 3;
            int dataLength = sampleRate * seconds * 2;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
                writer.Write(36 + dataLength);
                writer.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                writer.Write(sampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
                writer.Write(dataLength);
                writer.Write(new byte[dataLength]);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A 1x1 grey PNG used as every cover.
        /// </summary>
        public static byte[] CreateCoverPng()
        {
            return Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNoAAAAggCBd81ytgAAAABJRU5ErkJggg==");
        }
    }
}
