/*
 * Display size in pixels, its dpi, and sizes requested in inches.
 */
namespace XLabs.Platform.Device
{
	public interface IDisplay
	{
		int Height { get; }
		int Width { get; }
		double Xdpi { get; }
		double Ydpi { get; }
		double WidthRequestInInches(double inches);
		double HeightRequestInInches(double inches);
	}
}
