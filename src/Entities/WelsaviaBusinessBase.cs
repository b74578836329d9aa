/*
 * Deep-copies the object through a JSON round trip into type T.
 */
using Newtonsoft.Json;

namespace Business.Entities
{
    public abstract class WelsaviaBusinessBase<T>
    {
        public T Clone()
        {
            var settings = new JsonSerializerSettings();
            // Members holding default values are left out, so the copy gets them from T's
            // constructor.
            settings.DefaultValueHandling = DefaultValueHandling.Ignore;

            string json = JsonConvert.SerializeObject(this, Formatting.None, settings);

            return JsonConvert.DeserializeObject<T>(json, settings);
        }
    }
}
