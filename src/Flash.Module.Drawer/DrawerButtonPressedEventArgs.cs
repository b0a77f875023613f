/*
 * Carries the module whose button was pressed as standard event data.
 */
using System;
using Flash.DataModel.Modules;

namespace Flash.Module.Drawer;

public class DrawerButtonPressedEventArgs : EventArgs
{
	public DrawerButtonPressedEventArgs(IModule drawer)
	{
		Drawer = drawer;
	}

    public IModule Drawer { get; }
}
