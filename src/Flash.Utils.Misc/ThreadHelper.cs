using System.Threading;

namespace Flash.Utils.Misc
{
    public static class ThreadHelper
    {
        /// <summary>
        /// A named background thread (it does not keep the process alive), not started yet.
        /// </summary>
        public static Thread CreateBgThread(Action action, string name)
        {
            return new Thread(new ThreadStart(action)) { IsBackground = true, Name = name };
        }
    }
}
