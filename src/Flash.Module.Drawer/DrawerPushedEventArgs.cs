/*
 * Event data that carries one drawer module, exposed as IModule.
 */
using Flash.DataModel;
using Flash.DataModel.Modules;
using System;

namespace Flash.Module.Drawer;

public class DrawerPushedEventArgs : EventArgs
{
    public DrawerPushedEventArgs(IModule drawer)
    {
        Drawer = drawer;
    }

    public IModule Drawer { get; }
}
