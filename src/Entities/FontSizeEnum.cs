/*
 * The three font size choices, ordered from smallest to largest.
 */
namespace Business.Entities
{
	public enum FontSizeEnum
	{
		Small,
		Medium,
		Large
	};
}
