/*
 * Callback signature that receives the server Result matched to one action.
 */
namespace Business.Entities.Actions
{
	public delegate void ResultEventHandler(Result result);
}
