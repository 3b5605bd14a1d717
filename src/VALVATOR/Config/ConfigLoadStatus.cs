using System;
using System.Collections.Generic;

namespace VALVATOR.Config
{
    /// <summary>
    /// The outcome of loading one part of the configuration (content pack, ship config, default script):
    /// whether it is ready to use, its version, the errors met, and a short text for the UI.
    /// </summary>
    [Serializable]
    public class ConfigLoadStatus
    {
        /// <summary>
        /// A ready status can still carry errors. NotReady adds exactly one error.
        /// </summary>
        public bool ready;
        public string version;
        public List<string> errors = new();
        public string uiString;
    }
}
