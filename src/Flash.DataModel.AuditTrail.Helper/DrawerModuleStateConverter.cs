using Flash.DataModel.Modules;

namespace Flash.DataModel.AuditTrail.Helper
{
    /// <summary>
    /// Converter for <see cref="DrawerModuleState"/>.
    /// </summary>
    public static class DrawerModuleStateConverter
    {
        /// <summary>
        /// Translates the <paramref name="state"/> of the drawer module to <see cref="DrawerState"/>.
        /// </summary>
        public static DrawerState ConvertToDrawerState(this DrawerModuleState state)
        {
            // Only the two no-carrier states map to Open or Close; every other drawer module state
            // becomes Other.
            switch (state)
            {
                case DrawerModuleState.OpenedNoCarrier:
                    return DrawerState.Close;
                case DrawerModuleState.ClosedNoCarrier:
                    return DrawerState.Open;
                default:
                    return DrawerState.Other;
            }
        }
    }
}
