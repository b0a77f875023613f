/*
 * Drives one slot's LED through an illuminator: sets its color from red, green and blue bytes, or
 * shuts it down.
 */
using Talbetra.Flash.Driver.Illuminator;

namespace Flash.Module.Drawer;

public class DrawerLEDIndicator
{
	private readonly IIlluminator _illuminator;

	public DrawerLEDIndicator(IIlluminator illuminator, int slot)
	{
		_illuminator = illuminator;
		Slot = slot;
	}

	/// <summary>
	/// Kept for callers; unused here.
	/// </summary>
	public int Slot { get; }

	public void SetColor(byte red, byte green, byte blue)
	{
		_illuminator.Color = LedColor.FromArgb(red, green, blue);
	}

	public void Shutdown()
	{
		_illuminator.Shutdown();
	}
}
