using MT4API.Internal;

namespace MT4API
{
    /// <summary>
    /// Represents array of open prices of the current chart 
    /// </summary>
    public class OpenArray
    {
        private readonly ServerMethods server;

        internal OpenArray(ServerMethods server)
        {
            this.server = server;
        }

        /// <summary>
        /// Returns open price of the bar specified
        /// </summary>
        /// <param name="bar">Bar index</param>
        public double this[int bar]
        {
            // Each read calls the server; nothing is cached and the bar index is passed on
            // unchecked.
            get { return server.Open(bar); }
        }
    }
}
