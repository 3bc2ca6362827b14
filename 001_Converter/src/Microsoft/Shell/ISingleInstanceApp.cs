using System.Collections.Generic;


// Contract that allows to restrict an application to a single
// running instance. If one application instance exists,
// then the second will not be launched and the first will be
// notified.

namespace Microsoft.Shell {
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Receives the command-line arguments of a second launch so the running instance can act
        /// on them.
        /// </summary>
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
