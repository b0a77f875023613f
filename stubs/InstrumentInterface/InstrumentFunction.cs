// Stand-in for the Teldedex "InstrumentInterface" library, the native bus to the instrument's controller boards
// (motors, sensors, LEDs, cyclers). There are no boards here: nothing creates an InstrumentFunction and no
// button event ever comes. Only the members the program names are here.
using System;

namespace InstrumentInterface
{
    public class InstrumentFunction
    {
        public event Action<ButtonPressedData> OnButtonPressed { add { } remove { } }
    }

    public struct ButtonPressedData
    {
        public eDevice deviceID;
        public byte buttonID;
    }

    public enum eDevice
    {
        CRAWLER_FrontDrawer,
        CRAWLER_BackDrawer
    }
}
