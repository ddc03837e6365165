using System;
using MT4API.Internal;

namespace MT4API
{
    /// <summary>
    /// Represents array of OpenTimes of the current chart 
    /// </summary>
    public class TimeArray
    {
        private readonly ServerMethods server;

        internal TimeArray(ServerMethods server)
        {
            this.server = server;
        }

        /// <summary>
        /// Returns time of the bar specified
        /// </summary>
        /// <param name="bar">Bar index</param>
        public DateTime this[int bar]
        {
            // Every access asks the server anew; the bar index is not range-checked here.
            get { return server.Time(bar); }
        }
    }
}
