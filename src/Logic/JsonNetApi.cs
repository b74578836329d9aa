using Newtonsoft.Json;

namespace Business.Logic
{
    /// <summary>
    /// IJsonApi over Json.NET. Null fields are left out, so a request carries only what is set.
    /// </summary>
    public class JsonNetApi : IJsonApi
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        public string Serialize(object o)
        {
            return JsonConvert.SerializeObject(o, Settings);
        }
    }
}
