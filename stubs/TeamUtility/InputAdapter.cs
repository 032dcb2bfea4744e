// Stand-in for the TeamUtility input library's adapter: the flag that tells woodcutter input to wait while the overlay is open.
namespace TeamUtility.IO
{
	public static class InputAdapter
	{
		public static bool isOverlay;
	}
}
