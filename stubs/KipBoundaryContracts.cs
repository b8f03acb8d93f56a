/*
 * Stand-in for the scanner maker's boundary contracts, which are not to be had: only the two
 * enums the scan controller maps to.
 */
namespace KIP.BoundaryContracts.GraphicEngines
{
	public enum ColorMode { BlackWhite, Grayscale, Monochrome, SingleColor, Full }
}

namespace KIP.BoundaryContracts.Presets
{
	public enum KipScanOriginalType { Automatic, Line, Photo, Text }
}
