/*
 * JSON encoding used for Google requests and replies and for the sync history.
 */
namespace Business.Logic
{
	public interface IJsonApi
	{
		T Deserialize<T>(string json);
		
		string Serialize(object o);
	}
}
