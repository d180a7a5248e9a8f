// Stand-in for DK.Ostebaronen.Droid.ViewPagerIndicator.Interfaces (pager adapters with tab icons).
namespace DK.Ostebaronen.Droid.ViewPagerIndicator.Interfaces
{
	public interface IIconPageAdapter { int GetIconResId(int index); }
}
