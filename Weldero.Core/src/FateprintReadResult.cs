using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Weldero.Core
{
    /// <summary>
    /// The result of interpreting a raw <c>norn_fate</c> value.
    /// </summary>
    public sealed class FateprintReadResult
    {
        public Fateprint Value { get; internal set; }
        /// <summary>
        /// Valid only when a fateprint was produced; the diagnostic and raw json stay at empty
        /// strings by default.
        /// </summary>
        public bool IsValid => Value != null;
        public bool Migrated { get; internal set; }
        public string Diagnostic { get; internal set; } = "";
        public string OriginalJson { get; internal set; } = "";
    }
}
