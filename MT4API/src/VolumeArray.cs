using MT4API.Internal;

namespace MT4API
{
    /// <summary>
    /// Represents array of volumes of the current chart 
    /// </summary>
    public class VolumeArray
    {
        private readonly ServerMethods server;

        internal VolumeArray(ServerMethods server)
        {
            this.server = server;
        }

        /// <summary>
        /// Returns volume of the bar specified
        /// </summary>
        /// <param name="bar">Bar index</param>
        public double this[int bar]
        {
            // Each read calls the server; nothing is cached and the bar index is passed on
            // unchecked.
            get { return server.Volume(bar); }
        }

    }
}
