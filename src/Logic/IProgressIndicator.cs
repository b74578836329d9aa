/*
 * GoogleApi advances a major step per phase and a minor step per list or chunk.
 */
namespace Business.Logic
{
	public interface IProgressIndicator
	{
		void NextMajorStep();
		void NextMinorStep();
	}
}
